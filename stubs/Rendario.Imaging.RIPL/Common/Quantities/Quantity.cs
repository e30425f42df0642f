// Stands in for the maker's physical quantity base class (Rendario.Common.Quantities.Quantity).
namespace Rendario.Common.Quantities
{
    /// <summary>A value in its SI base unit (meters, radians). Declares no == on purpose (see Rendario.Types.Angle).</summary>
    public abstract class Quantity
    {
        protected Quantity(double value)
        {
            Value = value;
        }

        /// <summary>The value in the SI base unit.</summary>
        public double Value { get; }

        public static explicit operator double(Quantity quantity) => quantity.Value;

        public override bool Equals(object obj) => obj != null && obj.GetType() == GetType() && ((Quantity)obj).Value == Value;

        public override int GetHashCode() => Value.GetHashCode();
    }
}
