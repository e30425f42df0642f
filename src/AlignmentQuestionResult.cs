/*
 * Answers to an alignment prompt: cancel, or a three-point or two-point choice.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    public enum AlignmentQuestionResult
    {
        Cancel = 0,
        ThreePoint = 1,
        TwoPoint = 2,
    }
}
