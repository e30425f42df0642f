namespace Rendario.Applications.Perseus.ViewModels.Utility
{
    public class Alignment
    {
    }
}
