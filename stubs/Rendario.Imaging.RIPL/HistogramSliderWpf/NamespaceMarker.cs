// Stands in for the maker's namespace HistogramSliderWpf, which src imports but takes nothing from;
// a namespace exists only while it holds a type.
namespace HistogramSliderWpf
{
    internal static class NamespaceMarker
    {
    }
}
