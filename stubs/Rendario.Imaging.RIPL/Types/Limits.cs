// Stands in for the maker's minimum/maximum pair (Rendario.Types.Limits).
namespace Rendario.Types
{
    public struct Limits<T>
    {
        public Limits(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; }
        public T Max { get; }

        public override string ToString() => Min + " .. " + Max;
    }
}
