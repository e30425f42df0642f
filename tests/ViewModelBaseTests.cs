/*
 * Tests the static plumbing that every view model shares through ViewModelBase. This covers string
 * prompts answered by a subscriber of a static event, culture-independent parsing of "x;y" command
 * parameters, and Synchronize, which hands work to whoever subscribes to SynchronizeRequested.
 * Each test detaches its static handler in finally so that other tests see no subscriber.
 */
using System;
using Rendario.Applications.Perseus.ViewModels;
using Xunit;

namespace Perseus.Tests
{
    public class ViewModelBaseTests
    {
        /// <summary>
        /// The probe exposes the protected prompt and Synchronize members to the tests.
        /// </summary>
        private sealed class ProbeViewModel : ViewModelBase
        {
            public StringPromptResults Ask(string initialValue) => PromptForString("Name", "Enter a name", initialValue);
            public void RunSynchronized(Action action) => Synchronize(action);
        }

        [Fact]
        public void APromptReturnsTheAnswerThatItsSubscriberGives()
        {
            var viewModel = new ProbeViewModel();
            EventHandler<StringPromptEventArgs> answer = (s, e) =>
            {
                // The prompting view model is passed as the event's sender.
                Assert.Same(viewModel, s);
                e.PromptResult = PromptResult.Ok;
                e.Value = e.InitialValue + " 2";
            };
            ViewModelBase.UserInputPrompted += answer;
            try
            {
                var result = viewModel.Ask("Group");
                Assert.Equal(PromptResult.Ok, result.PromptResult);
                Assert.Equal("Group 2", result.Value);
            }
            finally
            {
                ViewModelBase.UserInputPrompted -= answer;
            }
            // With no subscriber left, the prompt returns Cancel.
            Assert.Equal(PromptResult.Cancel, viewModel.Ask("Group").PromptResult);
        }

        [Fact]
        public void CommandParametersWrittenAsTextAreReadBack()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The decimal separator under German culture is a comma, so the point in the parameter
            // must still be read as a decimal point.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var point = ViewModelBase.ParseCommandParameter("0.0123456789;-1250.5");
                Assert.Equal(0.0123456789, point.X);
                Assert.Equal(-1250.5, point.Y);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
            // The value is written with ToString and parsed back, so the text round trip preserves
            // the point count.
            object parameters = new AlignCommandParameters { NumAlignmentPoints = 5 };
            Assert.Equal(5, AlignCommandParameters.Parse(parameters.ToString()).NumAlignmentPoints);
        }

        [Fact]
        public void SynchronizeRunsThroughTheSubscriberAndThrowsWithoutOne()
        {
            var viewModel = new ProbeViewModel();
            // Without a SynchronizeRequested subscriber, Synchronize throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => viewModel.RunSynchronized(() => { }));

            bool asynchronous = true, ran = false;
            EventHandler<ViewModelBase.SynchronizeEventArgs> runner = (s, e) =>
            {
                asynchronous = e.Async;
                // The subscriber runs the delegate it was given, with the given arguments, on the
                // calling thread.
                e.Method.DynamicInvoke(e.Args);
            };
            ViewModelBase.SynchronizeRequested += runner;
            try
            {
                viewModel.RunSynchronized(() => ran = true);
            }
            finally
            {
                ViewModelBase.SynchronizeRequested -= runner;
            }
            Assert.True(ran);
            // Synchronize asks for a synchronous run.
            Assert.False(asynchronous);
        }
    }
}
