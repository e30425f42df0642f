/*
 * Checks that a RelayCommand starts executable, that SetCanExecute gates CanExecute, and that
 * CanExecuteChanged fires only when the flag actually flips.
 */
using Rendario.Applications.Perseus.ViewModels;
using Xunit;

namespace Perseus.Tests
{
    public class RelayCommandTests
    {
        [Fact]
        public void SetCanExecuteGatesTheCommandAndRaisesChangeOnlyOnAChange()
        {
            int runs = 0, changes = 0;
            var command = new RelayCommand(p => runs += (int)p);
            command.CanExecuteChanged += (s, e) => changes++;

            Assert.True(command.CanExecute(null));
            command.SetCanExecute(false);
            // The repeated false is the duplicate case: changes stays at 1, so an unchanged value
            // raises nothing.
            command.SetCanExecute(false);
            Assert.False(command.CanExecute(null));
            Assert.Equal(1, changes);

            command.SetCanExecute(true);
            Assert.Equal(2, changes);
            if (command.CanExecute(null))
                command.Execute(3);
            Assert.Equal(3, runs);
        }
    }
}
