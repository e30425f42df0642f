/*
 * Holds the text typed into a simple prompt and reports its errors through IDataErrorInfo, using
 * the project's file name check. Every property change except IsOkEnabled recomputes IsOkEnabled
 * from the overall error, so the OK button follows whether the text is valid.
 */
using System.ComponentModel;
using Rendario.Applications.Perseus.Project;
using FileNameHelper = Rendario.Applications.Perseus.Project.FileNameHelper;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class SimplePromptDialogViewModel : ViewModelBase, IDataErrorInfo
    {
        private string _enteredText;
        private bool _isOkEnabled;

        public SimplePromptDialogViewModel()
        {
            // The handler on its own event keeps IsOkEnabled current. It ignores IsOkEnabled
            // itself, so that property does not react to its own change.
            PropertyChanged += SimplePromptDialogViewModel_PropertyChanged;
        }

        private void SimplePromptDialogViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName != "IsOkEnabled")
            {
                IsOkEnabled = string.IsNullOrWhiteSpace(this.Error);
            }
        }

        public string Error
        {
            // The whole-object error is the indexer called with null, which Validate treats as a
            // request to check EnteredText.
            get { return this[null]; }
        }

        public bool IsOkEnabled
        {
            get { return _isOkEnabled; }
            set
            {
                if (_isOkEnabled == value)
                    return;
                _isOkEnabled = value;

                OnPropertyChanged("IsOkEnabled");
            }
        }

        public string this[string columnName]
        {
            get { return Validate(columnName); }
        }

        public string EnteredText
        {
            get { return _enteredText; }
            set
            {
                if (_enteredText == value)
                    return;
                _enteredText = value;

                OnPropertyChanged("EnteredText");
            }
        }

        protected virtual string Validate(string propertyName)
        {
            // Returns the file name helper's message when the text is invalid. Returns null when
            // the text passes or another property is asked for; derived prompts can override this.
            if (string.IsNullOrEmpty(propertyName) || propertyName == "EnteredText")
            {
                string message;
                if (FileNameHelper.IsInvalid(EnteredText, "Entered Name", out message))
                {
                    return message;
                }
            }

            return null;
        }
    }
}
