/*
 * Describes a bindable slider over a histogram. It exposes a title with its colors, a settable
 * gray range with read-only range bounds and step sizes, a close command with its visibility, and
 * toggles for a parametric histogram and for inversion.
 */
using System.Windows.Input;
using System.Windows.Media;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{
    public interface IHistogramSliderViewModel
    {
        string Title { get; }
        Color TitleBackgroundColor { get; }
        Color TitleTextColor { get; }
        Color SliderMaxColor { get; }
        double GrayMax { get; set; }
        double GrayMin { get; set; }
        double RangeMax { get; }
        double RangeMin { get; }
        double SmallChange { get; }
        double LargeChange { get; }
        Histogram Histogram { get; }
        ICommand CloseCommand { get; }
        bool CloseButtonIsVisible { get;}
        bool ParametricHistogram { get; set; }
        bool IsInverted { get; set; }
        bool IsInvertedIsVisible { get; }
    }
}
