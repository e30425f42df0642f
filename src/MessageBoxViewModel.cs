/*
 * Holds the state behind a message box: its text, an icon choice, an optional "don't show again"
 * flag and the list of buttons to show. Setting Buttons rebuilds ButtonsCollection from a preset,
 * and AddCustomButton appends more buttons after it. The view reports a press through
 * ButtonClicked, which copies that button's result and title into Result and ResultTitle. The icon
 * opacities are worked out from Image on each read, so exactly one of them is 1 when Image names a
 * stock icon. GenerateBugReportCommand passes the message text on to a bug report view model.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// One button in the box. Title is both its caption and the key ButtonClicked matches on, and
    /// Result is what the box reports when the button is pressed.
    /// </summary>
    public class MessageBoxViewButton
    {
        public MessageBoxViewButton( string title, ShowMessageResult result )
        {
            Title = title;
            Result = result;
            // Buttons start enabled with no tool tip; the presets in Buttons set only IsDefault or
            // IsCancel.
            IsEnabled = true;
            ToolTip = null;

        }

        public string Title { get; private set; }
        public ShowMessageResult Result { get; private set; }
        public bool IsCancel { get; set; }
        public bool IsDefault { get; set; }
        public bool IsEnabled { get; set; }
        public string ToolTip { get; set; }
    }

    public class MessageBoxViewModel : ViewModelBase
    {
        private ShowMessageButtons buttons;
        private ICommand generateBugReportCommand;

        public MessageBoxViewModel()
        {
            NotAgain = false;
            ShowNotAgain = false;

            Image = ShowMessageImage.None;
            CustomImageSource = null;

            ButtonsCollection = new ObservableCollection<MessageBoxViewButton>();

            // Cancel with an empty title is what the box reports if ButtonClicked is never called
            // or never finds a matching title.
            Result = ShowMessageResult.Cancel;
            ResultTitle = String.Empty;

            // This is set last and goes through the Buttons setter, so a new box already holds one
            // default OK button. Set Buttons to Custom or None to start from an empty list.
            Buttons = ShowMessageButtons.Ok;
        }

        public string Text { get; set; }

        public bool ShowNotAgain { get; set; }

        public bool NotAgain { get; set; }

        public ShowMessageResult Result { get; private set; }
        public string ResultTitle { get; private set; }

        public bool IsInfo()
        {
            return Image == ShowMessageImage.Info;
        }

        private bool IsQuestion()
        {
            return Image == ShowMessageImage.Question;
        }

        public bool IsWarning()
        {
            return Image == ShowMessageImage.Warning;
        }

        public bool IsError()
        {
            return Image == ShowMessageImage.Error;
        }

        public bool IsCustom()
        {
            // A Custom image counts only with a non-empty source. Custom with no source shows no
            // icon at all, and every opacity below reads 0.
            return Image == ShowMessageImage.Custom && !String.IsNullOrEmpty( CustomImageSource );
        }

        public ShowMessageImage Image { get; set; }

        public string CustomImageSource { get; set; }

        /// <summary>
        /// Each opacity is 1 for its own icon and 0 otherwise. For example, Image = Warning gives
        /// WarningIconOpacity 1 and the other four 0.
        /// </summary>
        public double InfoIconOpacity
        {
            get { return IsInfo() ? 1 : 0; }
        }

        public double QuestionIconOpacity
        {
            get { return IsQuestion() ? 1 : 0; }
        }

        public double WarningIconOpacity
        {
            get { return IsWarning() ? 1 : 0; }
        }

        public double ErrorIconOpacity
        {
            get { return IsError() ? 1 : 0; }
        }

        public double CustomIconOpacity
        {
            get { return IsCustom() ? 1 : 0; }
        }


        public ShowMessageButtons Buttons
        {
            get { return buttons; }
            set
            {
                // Clearing first means any button added with AddCustomButton before this set is
                // dropped, so custom buttons must be added after Buttons is assigned.
                ButtonsCollection.Clear();

                switch( value )
                {
                    case ShowMessageButtons.OkCancel:
                        // In each preset the first button is the default, and the one that answers
                        // dismissal is marked IsCancel. YesNoCancel's No has neither flag.
                        ButtonsCollection.Add( new MessageBoxViewButton( "OK", ShowMessageResult.Ok ) { IsDefault = true } );
                        ButtonsCollection.Add( new MessageBoxViewButton( "Cancel", ShowMessageResult.Cancel ) { IsCancel = true } );
                        break;
                    case ShowMessageButtons.YesNo:
                        ButtonsCollection.Add( new MessageBoxViewButton( "Yes", ShowMessageResult.Yes ) { IsDefault = true } );
                        ButtonsCollection.Add( new MessageBoxViewButton( "No", ShowMessageResult.No ) { IsCancel = true } );
                        break;
                    case ShowMessageButtons.YesNoCancel:
                        ButtonsCollection.Add( new MessageBoxViewButton( "Yes", ShowMessageResult.Yes ) { IsDefault = true } );
                        ButtonsCollection.Add( new MessageBoxViewButton( "No", ShowMessageResult.No ) );
                        ButtonsCollection.Add( new MessageBoxViewButton( "Cancel", ShowMessageResult.Cancel ) { IsCancel = true } );
                        break;
                    case ShowMessageButtons.Ok:
                    // Any value not named in a case falls here and gets a single OK button. Custom
                    // and None below leave the list empty.
                    default:
                        ButtonsCollection.Add( new MessageBoxViewButton( "OK", ShowMessageResult.Ok ) { IsDefault = true } );
                        break;
                    case ShowMessageButtons.Custom:
                    case ShowMessageButtons.None:
                        break;
                }
                
                buttons = value;
            }
        }


        /// <summary>
        /// Builds the button from its parts and appends it to whatever the Buttons preset left. For
        /// example, Buttons = Ok plus one custom button gives two buttons.
        /// </summary>
        public void AddCustomButton( string buttonTitle, ShowMessageResult buttonResult, bool isDefault, bool isCancel )
        {
            AddCustomButton( new MessageBoxViewButton( buttonTitle, buttonResult ) { IsDefault = isDefault, IsCancel = isCancel } );
        }


        public void AddCustomButton( MessageBoxViewButton customButton )
        {
            ButtonsCollection.Add( customButton );
        }


        public ObservableCollection<MessageBoxViewButton> ButtonsCollection { get; private set; }

        /// <summary>
        /// Looks the pressed button up by title, not by instance. With two buttons of the same
        /// title the first one's result wins, and an unknown title leaves Result and ResultTitle as
        /// they were.
        /// </summary>
        public void ButtonClicked( string buttonTitle )
        {
            foreach( MessageBoxViewButton button in ButtonsCollection )
            {
                if( button.Title == buttonTitle )
                {
                    Result = button.Result;
                    ResultTitle = button.Title;
                    return;
                }
            }
        }

        public ICommand GenerateBugReportCommand
        {
            // The command is created on first read and reused after that, so every read returns
            // the same instance.
            get { return generateBugReportCommand ?? (generateBugReportCommand = new RelayCommand(param => this.GenerateBugReport())); }
        }

        private void GenerateBugReport()
        {
            // Only the message Text goes into the report; the image, buttons and result are not
            // passed.
            OnRequestShowBugReport( new BugReportViewModel( Text ) );
        }

    }
}
