/*
 * A command that runs a given delegate, with its enabled state held in a flag that callers set
 * through SetCanExecute rather than computed by a predicate. CanExecuteChanged fires only when
 * that flag actually changes.
 */
using System;
using System.Windows.Input;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class RelayCommand : ICommand
    {
        #region Fields
        private readonly Action<object> _execute;
        /// <summary>
        /// Starts enabled. CanExecute ignores its parameter and returns only this flag.
        /// </summary>
        private bool canExecute = true;

        #endregion

        #region Constructors

        public RelayCommand( Action<object> execute )
        {
            // A null delegate is rejected here, so Execute never has to check for one.
            if( execute == null )
            {
                throw new ArgumentNullException( "execute" );
            }

            _execute = execute;
        }

        #endregion

        #region ICommand Members

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute( object parameter )
        {
            return canExecute;
        }

        /// <summary>
        /// Needed for ICommand interface
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public void Execute( object parameter )
        {
            // Runs the delegate whatever the flag holds; the flag is reported only through
            // CanExecute.
            _execute( parameter );
        }

        /// <summary>
        /// Needed to call Command Changed Event
        /// </summary>
        protected void OnCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }

        }

        #endregion

        public void SetCanExecute( bool value )
        {
            // Setting the same value again raises no event.
            if( canExecute != value )
            {
                canExecute = value;
                OnCanExecuteChanged();
            }
        }

    }
}
