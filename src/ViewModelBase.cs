using System;
using System.Linq;
using Rendario.Applications.Perseus.Project;
using System.ComponentModel;
using System.Linq.Expressions;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using Rendario.Types;
using Rendario.Common;
using Microsoft.Win32;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Common.ViewModels;
using System.Windows.Media;
using RENDARIO.Applications.Common.Utils;
using System.Collections;
using System.Drawing;
using Rendario.Applications.Common;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
	/// <summary>
	/// Screen logic reaches the interface only through these static events. Each request fills an
	/// args object, raises the event, and reads the handler's answers back from the same object.
	/// </summary>
	public abstract class ViewModelBase : INotifyPropertyChanged
	{
		/// <summary>
		/// Asks higher level (view-related) code to prompt the user for a string. This is modeless.
		/// </summary>
		/// <param name="title">The title to give the prompt.</param>
		/// <param name="prompt">The prompt message to show the user.</param>
		/// <param name="initialValue">The initial value to show for the string in the prompt's textbox.</param>
		/// <returns></returns>
		protected StringPromptResults PromptForString(string title, string prompt, string initialValue)
		{
			// The result is read back from the same args object after the handlers run. Handlers
			// answer by setting PromptResult and Value on it. With no subscriber, the defaults are
			// returned.
			var promptEventArgs = new StringPromptEventArgs() { Title = title, Prompt = prompt, InitialValue = initialValue };
			// All prompt events are static, so one subscriber in the view layer serves every view
			// model. The sender passed is the requesting instance.
			if (UserInputPrompted != null)
				UserInputPrompted(this, promptEventArgs);

			return new StringPromptResults() { PromptResult = promptEventArgs.PromptResult, Value = promptEventArgs.Value };
		}

		/// <summary>
		/// Asks higher level (view-related) code to prompt the user for a string. This is modeless.
		/// </summary>
		/// <param name="title">The title to give the prompt.</param>
		/// <param name="prompt">The prompt message to show the user.</param>
		/// <param name="initialValue">The initial value to show for the string in the prompt's textbox.</param>
		/// <returns></returns>
		public static event EventHandler<StringPromptEventArgs> UserInputPrompted;

		/// <summary>
		/// Indicates whether dialog oriented from this class should be topmost
		/// </summary>
		public static bool UseTopMostDialogs = true;

		/// <summary>
		/// EventArgs for <see cref="ImageSelectionOptionsPrompted"/> event.
		/// </summary>
		public class ImageSelectionOptionsEventArgs : EventArgs
		{
			/// <summary>
			/// The view model for the options dialog.
			/// </summary>
			public SaveImageSelectionViewModel ViewModel
			{
				get;
				set;
			}

			/// <summary>
			/// The result of the prompt.
			/// </summary>
			public PromptResult PromptResult
			{
				get;
				set;
			}
		}

		/// <summary>
		/// The event reporting to the higher levels that more image selection options are about to be prompted.
		/// </summary>
		public static event EventHandler<ImageSelectionOptionsEventArgs> ImageSelectionOptionsPrompted;

		protected PromptResult ShowImageSelectionOptions(SaveImageSelectionViewModel saveImageSelViewModel)
		{
			var promptEventArgs = new ImageSelectionOptionsEventArgs { ViewModel = saveImageSelViewModel };
			// If no view handles the prompt, the default PromptResult is returned. The dialog
			// requests below follow the same pattern.
			if (ViewModelBase.ImageSelectionOptionsPrompted != null)
				ViewModelBase.ImageSelectionOptionsPrompted(this, promptEventArgs);
			return promptEventArgs.PromptResult;
		}

		/// <summary>
		/// This is static and shared by all view models. Messages are dropped while it is null.
		/// </summary>
		public static SplashScreenViewModel SplashScreen { get; set; }

		public static void SetSplashScreenMessage(string message)
		{
			if (SplashScreen != null)
				SplashScreen.SentMessage(message);
		}

		/// <summary>
		/// EventArgs for <see cref="AlignmentQuestionPrompted"/> event.
		/// </summary>
		public class ShowAlignmentQuestionEventArgs : EventArgs
		{
			/// <summary>
			/// The view model for the alignment question dialog.
			/// </summary>
			public AlignmentQuestionViewModel ViewModel
			{
				get;
				set;
			}

			/// <summary>
			/// The result of the prompt.
			/// </summary>
			public AlignmentQuestionResult QuestionResult
			{
				get;
				set;
			}
		}

		/// <summary>
		/// The event reporting to the higher levels that alignment question prompt should be presented.
		/// </summary>
		public static event EventHandler<ShowAlignmentQuestionEventArgs> AlignmentQuestionPrompted;

		protected AlignmentQuestionResult ShowAlignmentQuestionDialog(AlignmentQuestionViewModel viewModel)
		{
			var args = new ShowAlignmentQuestionEventArgs() { ViewModel = viewModel };
			if (ViewModelBase.AlignmentQuestionPrompted != null)
				ViewModelBase.AlignmentQuestionPrompted(this, args);

			return args.QuestionResult;
		}

		/// <summary>
		/// EventArgs for <see cref="StitchingOptionsPrompted"/> event.
		/// </summary>
		public class ShowStitchingOptionsEventArgs : EventArgs
		{
			/// <summary>
			/// The view model for the stitching options dialog.
			/// </summary>
			public StitchingOptionsViewModel ViewModel
			{
				get;
				set;
			}

			/// <summary>
			/// The result of the prompt.
			/// </summary>
			public PromptResult PromptResult
			{
				get;
				set;
			}
		}

		/// <summary>
		/// The event reporting to the higher levels that stitching options are about to be prompted.
		/// </summary>
		public static event EventHandler<ShowStitchingOptionsEventArgs> StitchingOptionsPrompted;

		protected PromptResult ShowStitchingOptions(StitchingOptionsViewModel stitchingViewModel)
		{
			var promptEventArgs = new ViewModelBase.ShowStitchingOptionsEventArgs { ViewModel = stitchingViewModel };
			if (ViewModelBase.StitchingOptionsPrompted != null)
				ViewModelBase.StitchingOptionsPrompted(this, promptEventArgs);
			return promptEventArgs.PromptResult;
		}

		public class MipOptionssEventArgs : EventArgs
		{
			/// <summary>
			/// The view model for the MIP options dialog.
			/// </summary>
			public MipViewModel ViewModel
			{
				get;
				set;
			}

			/// <summary>
			/// The result of the prompt.
			/// </summary>
			public PromptResult PromptResult
			{
				get;
				set;
			}
		}

		/// <summary>
		/// The event reporting to the higher levels that MIP options are about to be prompted.
		/// </summary>
		public static event EventHandler<MipOptionssEventArgs> MipOptionsPrompted;

		protected PromptResult ShowMipOptions(MipViewModel mipViewModel)
		{
			var promptEventArgs = new ViewModelBase.MipOptionssEventArgs { ViewModel = mipViewModel };
			if (ViewModelBase.MipOptionsPrompted != null)
				ViewModelBase.MipOptionsPrompted(this, promptEventArgs);
			return promptEventArgs.PromptResult;
		}


		/// <summary>
		/// EventArgs for <see cref="ZPlaneSelectDialogPrompted"/> event.
		/// </summary>
		public class ZPlaneSelectEventArgs : EventArgs
		{
			/// <summary>
			/// The view model for the z-plane selection dialog.
			/// </summary>
			public ZPlaneSelectViewModel ViewModel
			{
				get;
				set;
			}

			/// <summary>
			/// The result of the prompt.
			/// </summary>
			public PromptResult PromptResult
			{
				get;
				set;
			}
		}

		/// <summary>
		/// The event reporting to the higher levels that the z-plane selection dialog is about to be prompted.
		/// </summary>
		public static event EventHandler<ZPlaneSelectEventArgs> ZPlaneSelectDialogPrompted;

		protected PromptResult ShowZPlaneSelectDialog(ZPlaneSelectViewModel viewModel)
		{
			var promptEventArgs = new ViewModelBase.ZPlaneSelectEventArgs { ViewModel = viewModel };
			if (ViewModelBase.ZPlaneSelectDialogPrompted != null)
				ViewModelBase.ZPlaneSelectDialogPrompted(this, promptEventArgs);
			return promptEventArgs.PromptResult;
		}

		/// <summary>
		/// Asks higher level (view-related) code to prompt the user for an file to save to.
		/// </summary>
		/// <param name="title">The title to give the file dialog.</param>
		/// <param name="initialDirectory">The directory that the dialog will initially show.</param>
		/// <param name="defaultFilename">The filename of the file that will be initially displayed.</param>
		/// <param name="filter">The string that specifies the file dialog's filter.</param>
		/// <param name="defaultExt">The extension to give to the returned file if extension has not been specified in user dialog.</param>
		/// <param name="addExtension">Whether to automatically add extension to the selected file if none is specified.</param>
		/// <param name="filterIndex">The one-based index of the initial filter to use in the dialog.</param>
		/// <returns></returns>
		protected FilePromptResults PromptForSaveFile(string title, string initialDirectory, string defaultFilename, string filter, string defaultExt, bool addExtension = true, int? filterIndex = null)
		{
			// A null filterIndex becomes 1, because the dialog filter index is one-based. The
			// filter index the user finally chose is read back from the same property.
			var promptEventArgs = new SaveFilePromptEventArgs() { Title = title, InitialDirectory = initialDirectory, Filter = filter, DefaultExt = defaultExt, DefaultFilename = defaultFilename, AddExtension = addExtension, FilterIndex = filterIndex ?? 1 };
			if (SaveFilePrompted != null)
				SaveFilePrompted(this, promptEventArgs);

			return new FilePromptResults() { Result = promptEventArgs.Result, SelectedFilename = promptEventArgs.SelectedFilename, SelectedFilterIndex = promptEventArgs.FilterIndex };
		}

		/// <summary>
		/// Asks higher level (view-related) code to prompt the user for an file to save to. Modal.
		/// </summary>
		/// <param name="title">The title to give the file dialog.</param>
		/// <param name="initialDirectory">The directory that the dialog will initially show.</param>
		/// <param name="defaultFilename">The filename of the file that will be initially displayed.</param>
		/// <param name="filter">The string that specifies the file dialog's filter.</param>
		/// <param name="defaultExt">The extension to give to the returned file if extension has not been specified in user dialog.</param>
		/// <param name="addExtension">Whether to automatically add extension to the selected file if none is specified.</param>
		/// <param name="filterIndex">The index of the initial filter displayed by the dialog. The information is stored in the <see cref="FilePromptResults"/> object.</param>
		/// <returns></returns>
		public static event EventHandler<SaveFilePromptEventArgs> SaveFilePrompted;

		/// <summary>
		/// Asks higher level (view-related) code to prompt the user for an existing file to open from.
		/// </summary>
		/// <param name="title">The title to give the file open dialog.</param>
		/// <param name="initialDirectory">The directory that the dialog will initially show.</param>
		/// <param name="defaultFilename">The filename of the file that will be initially displayed.</param>
		/// <param name="filter">The string that specifies the file dialog's filter.</param>
		/// <param name="defaultExt">The extension to give to the returned file if extension has not been specified in user dialog.</param>
		/// <returns></returns>
		protected FilePromptResults PromptForOpenFile(string title, string initialDirectory, string defaultFilename, string filter, string defaultExt)
		{
			// Multiselect is false, so only SelectedFilename is read back.
			// PromptForOpenMultipleFiles sets it true and reads SelectedFilenames instead.
			var promptEventArgs = new OpenFilePromptEventArgs() { Title = title, InitialDirectory = initialDirectory, Filter = filter, DefaultExt = defaultExt, DefaultFilename = defaultFilename, Multiselect = false };
			if (OpenFilePrompted != null)
				OpenFilePrompted(this, promptEventArgs);

			// The open dialog does not report a filter choice, so SelectedFilterIndex is always 0
			// here.
			return new FilePromptResults() { Result = promptEventArgs.Result, SelectedFilename = promptEventArgs.SelectedFilename, SelectedFilterIndex = 0 };
		}

		/// <summary>
		/// Asks higher level (view-related) code to prompt the user for an existing file to open from. Modal.
		/// </summary>
		/// <param name="title">The title to give the file open dialog.</param>
		/// <param name="initialDirectory">The directory that the dialog will initially show.</param>
		/// <param name="defaultFilename">The filename of the file that will be initially displayed.</param>
		/// <param name="filter">The string that specifies the file dialog's filter.</param>
		/// <param name="defaultExt">The extension to give to the returned file if extension has not been specified in user dialog.</param>
		/// <returns></returns>
		public static event EventHandler<OpenFilePromptEventArgs> OpenFilePrompted;

		/// <summary>
		/// Asks higher level (view-related) code to prompt the user for existing multiple files to open from.
		/// </summary>
		/// <param name="title">The title to give the file open dialog.</param>
		/// <param name="initialDirectory">The directory that the dialog will initially show.</param>
		/// <param name="defaultFilename">The filename of the file that will be initially displayed.</param>
		/// <param name="filter">The string that specifies the file dialog's filter.</param>
		/// <param name="defaultExt">The extension to give to the returned file if extension has not been specified in user dialog.</param>
		/// <returns></returns>
		protected MultipleFilesPromptResults PromptForOpenMultipleFiles(string title, string initialDirectory, string defaultFilename, string filter, string defaultExt)
		{
			// This uses its own event, OpenMultipleFilesPrompted, rather than OpenFilePrompted. A
			// handler must subscribe to both to serve both kinds of prompt.
			var promptEventArgs = new OpenFilePromptEventArgs() { Title = title, InitialDirectory = initialDirectory, Filter = filter, DefaultExt = defaultExt, DefaultFilename = defaultFilename, Multiselect = true };
			if (OpenMultipleFilesPrompted != null)
				OpenMultipleFilesPrompted(this, promptEventArgs);

			return new MultipleFilesPromptResults() { Result = promptEventArgs.Result, SelectedFilenames = promptEventArgs.SelectedFilenames };
		}

		/// <summary>
		/// Asks higher level (view-related) code to prompt the user for existing multiple files to open from. Modal.
		/// </summary>
		/// <param name="title">The title to give the file open dialog.</param>
		/// <param name="initialDirectory">The directory that the dialog will initially show.</param>
		/// <param name="defaultFilename">The filename of the file that will be initially displayed.</param>
		/// <param name="filter">The string that specifies the file dialog's filter.</param>
		/// <param name="defaultExt">The extension to give to the returned file if extension has not been specified in user dialog.</param>
		/// <returns></returns>
		public static event EventHandler<OpenFilePromptEventArgs> OpenMultipleFilesPrompted;

		/// <summary>
		/// Ask higher level (view-related) code to prompt the user to select a directory.
		/// </summary>
		/// <param name="startPath">The path of the directory where the folder browser will be initially be represented.</param>
		/// <returns></returns>
		protected DirectoryPromptResults PromptForDirectory(string startPath)
		{
			return this.PromptForDirectory(startPath, null);
		}

		/// <summary>
		/// Ask higher level (view-related) code to prompt the user to select a directory.
		/// </summary>
		/// <param name="startPath">The path of the directory where the folder browser will be initially be represented.</param>
		/// <param name="description">The description text up top the tree diretory.</param>
		/// <returns></returns>
		protected DirectoryPromptResults PromptForDirectory(string startPath, string description)
		{
			return this.PromptForDirectory(startPath, description, true);
		}

		/// <summary>
		/// Asks higher level (view-related) code to prompt the user to select a directory.
		/// </summary>
		/// <param name="startPath">The path of the directory where the folder browser will be initially be represented.</param>
		/// <param name="description">The descriptive text on top of the tree view..</param>
		/// <param name="showNewFolderButton">Indicates wheter the "New Folder" button will be shown.</param>
		/// <returns>The "folder prompt" result.</returns>
		protected DirectoryPromptResults PromptForDirectory(string startPath, string description, bool showNewFolderButton)
		{
			// The overload chain defaults description to null, shows the New Folder button, and
			// roots the tree at the Desktop.
			return this.PromptForDirectory(startPath, description, showNewFolderButton, Environment.SpecialFolder.Desktop);
		}

		/// <summary>
		/// Asks higher level (view-related) code to prompt the user to select a directory.
		/// </summary>
		/// <param name="startPath">The path of the directory where the folder browser will be initially be represented.</param>
		/// <param name="description">The descriptive text on top of the tree view..</param>
		/// <param name="showNewFolderButton">Indicates wheter the "New Folder" button will be shown.</param>
		/// <param name="rootFolder">The "tree root" of the folder's tree representation.</param>
		/// <returns></returns>
		protected DirectoryPromptResults PromptForDirectory(string startPath, string description, bool showNewFolderButton, Environment.SpecialFolder rootFolder)
		{
			// startPath goes in as SelectedPath, and the handler replaces it with the chosen
			// folder. With no subscriber, startPath comes back unchanged.
			var promptEventArgs = new DirectoryPromptEventArgs() { SelectedPath = startPath, ShowNewFolderButton = showNewFolderButton, RootFolder = rootFolder, Description = description };
			if (DirectoryPrompted != null)
				DirectoryPrompted(this, promptEventArgs);

			return new DirectoryPromptResults() { Result = promptEventArgs.Result, SelectedPath = promptEventArgs.SelectedPath };
		}

		/// <summary>
		/// Asks higher level (view-related) code to prompt the user to select a directory.
		/// </summary>
		/// <param name="startPath">The path of the directory where the folder browser will be initially be represented.</param>
		/// <param name="description">The descriptive text on top of the tree view..</param>
		/// <param name="showNewFolderButton">Indicates wheter the "New Folder" button will be shown.</param>
		/// <param name="rootFolder">The "tree root" of the folder's tree representation.</param>
		/// <returns></returns>
		public static event EventHandler<DirectoryPromptEventArgs> DirectoryPrompted;

		/// <summary>
		/// Asks higher level (view-related) code to show a message to the user.
		/// </summary>
		/// <param name="msg">The message to show.</param>
		/// <returns>An indication of how the user reacted to the message (which button he pressed).</returns>
		protected ShowMessageResult ShowMessage(string msg, IList<MessageBoxViewButton> customMessageButtons = null)
		{
			return this.ShowMessage(msg, "Message", customMessageButtons);
		}

		/// <summary>
		/// Asks higher level (view-related) code to show a message to the user.
		/// </summary>
		/// <param name="msg">The message to show.</param>
		/// <param name="caption">The message caption.</param>
		/// <returns>An indication of how the user reacted to the message (which button he pressed).</returns>
		protected ShowMessageResult ShowMessage(string msg, string caption, IList<MessageBoxViewButton> customMessageButtons = null)
		{
			return ShowMessage(msg, caption, ShowMessageButtons.Ok, customMessageButtons);
		}

		/// <summary>
		/// Asks higher level (view-related) code to show a message to the user.
		/// </summary>
		/// <param name="msg">The message to show.</param>
		/// <param name="caption">The message caption.</param>
		/// <param name="buttons">The buttons to show on the message view.</param>
		/// <returns>An indication of how the user reacted to the message (which button he pressed).</returns>
		protected ShowMessageResult ShowMessage(string msg, string caption, ShowMessageButtons buttons, IList<MessageBoxViewButton> customMessageButtons = null)
		{
			return ShowMessage(msg, caption, buttons, ShowMessageImage.Info, customMessageButtons);
		}

		/// <summary>
		/// Asks higher level (view-related) code to show a message to the user.
		/// </summary>
		/// <param name="msg">The message to show.</param>
		/// <param name="caption">The message caption.</param>
		/// <param name="buttons">The buttons to show on the message view.</param>
		/// <param name="image">The image to show in the message box.</param>
		/// <returns>An indication of how the user reacted to the message (which button he pressed).</returns>
		protected ShowMessageResult ShowMessage(string msg, string caption, ShowMessageButtons buttons, ShowMessageImage image, IList<MessageBoxViewButton> customMessageButtons = null)
		{   
			return this.ShowMessage(msg, caption, buttons, image, null, customMessageButtons);   
		}

		/// <summary>
		/// Asks higher level (view-related) code to show a message to the user.
		/// </summary>
		/// <param name="msg">The message to show.</param>
		/// <param name="caption">The message caption.</param>
		/// <param name="buttons">The buttons to show on the message view.</param>
		/// <param name="customImageSource">The custom image to show in the message box.</param>
		/// <returns>An indication of how the user reacted to the message (which button he pressed).</returns>
		protected ShowMessageResult ShowMessage(string msg, string caption, ShowMessageButtons buttons, ShowMessageImage image, string customImageSource, IList<MessageBoxViewButton> customMessageButtons = null)
		{
			// Every ShowMessage overload funnels into this method or the notAgain one. The
			// defaults along the chain are caption "Message", an Ok button and the Info image.
			var promptEventArgs = new ShowMessageEventArgs() { Message = msg, Caption = caption, Buttons = buttons, Image = image, CustomImageSource = customImageSource, CustomButtons = customMessageButtons };
			if (MessagePrompted != null)
				MessagePrompted(this, promptEventArgs);

			return promptEventArgs.Result;
		}

		/// <summary>
		/// Asks higher level (view-related) code to show a message to the user, including a
		/// 'Do not show me again' checkbox.
		/// </summary>
		/// <param name="msg">The message to show.</param>
		/// <param name="caption">The message caption.</param>
		/// <param name="buttons">The buttons to show on the message view.</param>
		/// <param name="customImageSource">The custom image to show in the message box.</param>
		/// <param name="notAgain">True if the 'Do not show again' checkbox was checked.</param>
		/// <returns>An indication of how the user reacted to the message (which button he pressed).</returns>
		protected ShowMessageResult ShowMessage(string msg, string caption, ShowMessageButtons buttons, ShowMessageImage image, string customImageSource, out bool notAgain, IList<MessageBoxViewButton> customMessageButtons = null)
		{
			// ShowNotAgain asks the view to show the checkbox. NotAgain starts false, so with no
			// subscriber notAgain is returned as false.
			var promptEventArgs = new ShowMessageEventArgs() { Message = msg, Caption = caption, Buttons = buttons, Image = image, CustomImageSource = customImageSource, ShowNotAgain = true, NotAgain = false, CustomButtons = customMessageButtons };
			if (MessagePrompted != null)
				MessagePrompted(this, promptEventArgs);

			notAgain = promptEventArgs.NotAgain;
			return promptEventArgs.Result;
		}

        /// <summary>
        /// Asks higher level (view-related) code to show a message to the user for a limited time.
        /// </summary>
        /// <param name="msg">The message to show.</param>
        /// <param name="caption">The message caption.</param>
        /// <param name="image">The image to show in the message box.</param>
        /// <param name="timeSpan">How long the message is shown.</param>
        /// <returns>An indication of how the user reacted to the message (which button he pressed).</returns>
        protected ShowMessageResult ShowTimedMessage(string msg, string caption, ShowMessageImage image, TimeSpan timeSpan, IList<MessageBoxViewButton> customMessageButtons = null)
        {
            // Buttons is None, so only the TimeSpan or the custom buttons can end this message.
            var promptEventArgs = new ShowMessageEventArgs() { Message = msg, Caption = caption, Buttons = ShowMessageButtons.None, Image = image, TimeSpan = timeSpan, CustomButtons = customMessageButtons };
            if (MessagePrompted != null)
                MessagePrompted(this, promptEventArgs);

            return promptEventArgs.Result;
        }

		/// <summary>
		/// The event reporting to the higher levels that a message needs to be shown.
		/// </summary>
		public static event EventHandler<ShowMessageEventArgs> MessagePrompted;

		/// <summary>
		/// Asks higher level (view-related) code to show a custom window.
		/// </summary>
		/// <param name="caption">The message caption.</param>
		/// <param name="view">The view that is the content of the window.</param>
		protected void ShowCustomDialog(string caption, Control view, System.Windows.Point? position, System.Windows.Size? size)
		{
			// Modeless is false, so the handler is expected to show a modal dialog. No window is
			// handed back.
			var promptEventArgs = new ShowCustomDialogEventArgs() { Caption = caption, View = view, Modeless = false, Window = null, Position = position, Size = size };
			if (CustomDialogPrompted != null)
				CustomDialogPrompted(this, promptEventArgs);
		}

		/// <summary>
		/// Asks higher level (view-related) code to show a modeless custom window.
		/// </summary>
		/// <param name="caption">The message caption.</param>
		/// <param name="view">The view that is the content of the window.</param>
		protected Window ShowCustomWindow(string caption, Control view, System.Windows.Point? position, System.Windows.Size? size)
		{
			// Modeless is true, and the handler returns the created window through the Window
			// property. The result is null when no subscriber sets it.
			var promptEventArgs = new ShowCustomDialogEventArgs() { Caption = caption, View = view, Modeless = true, Window = null, Position = position, Size = size };
			if (CustomDialogPrompted != null)
				CustomDialogPrompted(this, promptEventArgs);

			return promptEventArgs.Window;
		}

		/// <summary>
		/// The evant reporting to the higher levels that a custom window needs to be shown. 
		/// </summary>
		public static event EventHandler<ShowCustomDialogEventArgs> CustomDialogPrompted;

		/// <summary>
		/// Asks higher level (view-related) code to prompt the user to select a color.
		/// </summary>
		/// <param name="originalColor">The original color to show in color prompt.</param>
		/// <returns></returns>
		protected ColorPromptResults PromptForColor(System.Windows.Media.Color originalColor)
		{
			var promptEventArgs = new ColorPromptEventArgs() { Color = originalColor };
			if (ColorPrompted != null)
				ColorPrompted(this, promptEventArgs);

			// With no subscriber, the original color is returned together with the default Result.
			return new ColorPromptResults() { Result = promptEventArgs.Result, Color = promptEventArgs.Color };
		}

		/// <summary>
		/// The event reporting to the higher levels that a color prompt needs to be shown. 
		/// </summary>
		public static event EventHandler<ColorPromptEventArgs> ColorPrompted;

		protected NewTileLayerPromptResults PromptForNewTileLayer(string initialName = null, ITileLayerManager initialManager = null)
		{
			var promptEventArgs = new NewTileLayerPromptEventArgs(initialName, initialManager);
			if (NewTileLayerPrompt != null)
				NewTileLayerPrompt(this, promptEventArgs);
			// The handler's edits to the name, the manager and the template are all read back from
			// the args.
			return new NewTileLayerPromptResults(promptEventArgs.Ok, promptEventArgs.TileLayerName, promptEventArgs.TileLayerManager, promptEventArgs.TileSetTemplate);
		}

		public static event EventHandler<NewTileLayerPromptEventArgs> NewTileLayerPrompt;

		protected DuplicateProjectSolution PromptForDuplicateProjectSolution(bool fromSameLocation)
		{
			var promptEventArgs = new DuplicateProjectEventArgs(fromSameLocation);
			if (DuplicateProjectPrompt != null)
				DuplicateProjectPrompt(this, promptEventArgs);
			return promptEventArgs.Solution;
		}

		/// <summary>
		/// Public event serving the purpose of raising the event at lower level
		/// to left in the hierarchy.
		/// </summary>
		public static event EventHandler<DuplicateProjectEventArgs> DuplicateProjectPrompt;

		#region Synchronization facilities

		/// <summary>
		/// EventArgs for <see cref="SynchronizeRequested"/> event.
		/// </summary>
		public class SynchronizeEventArgs : EventArgs
		{
			/// <summary>
			/// Async defaults to false, so a request built without setting the flag is treated as
			/// synchronous.
			/// </summary>
			public SynchronizeEventArgs()
			{
				this.Async = false;
			}

			/// <summary>
			/// The method that should be executed.
			/// </summary>
			public Delegate Method
			{
				get;
				set;
			}

			/// <summary>
			/// The arguments to be passed to the method.
			/// </summary>
			public object[] Args
			{
				get;
				set;
			}

			/// <summary>
			/// Indicates whether execution should be asynchronous or not.
			/// </summary>
			public bool Async
			{
				get;
				set;
			}
		}

		/// <summary>
		/// The event reporting to the higher levels that synchronization with the UI is requested.
		/// </summary>
		public static event EventHandler<SynchronizeEventArgs> SynchronizeRequested;

		/// <summary>
		/// Asks the UI to synchronize the execution of the specified method with the main thread.
		/// </summary>
		/// <param name="method">The method.</param>
		/// <param name="args">The method's arguments.</param>
		protected void Synchronize(Delegate method, params object[] args)
		{
			// Async is false here, so the handler is asked to run the delegate on the interface
			// thread before returning. The only difference from Asynchronize is this flag.
			var syncArgs = new SynchronizeEventArgs() { Method = method, Args = args, Async = false };
			// The request throws when nobody has subscribed, unlike the dialog requests, which
			// return defaults. Without a subscriber the delegate would silently never run.
			if (SynchronizeRequested != null)
				SynchronizeRequested(this, syncArgs);
			else
				throw new InvalidOperationException();
		}

		/// <summary>
		/// Asks the UI to asynchronously execute the specified method with the main thread.
		/// </summary>
		/// <param name="method">The method.</param>
		/// <param name="args">The method's arguments.</param>
		protected void Asynchronize(Delegate method, params object[] args)
		{
			// Async is true, so the handler may queue the delegate and return at once. The caller
			// must not rely on its effects having happened when this returns.
			var syncArgs = new SynchronizeEventArgs() { Method = method, Args = args, Async = true };
			if (SynchronizeRequested != null)
				SynchronizeRequested(this, syncArgs);
			else
				throw new InvalidOperationException();
		}

		#endregion

		#region INotifyPropertyChanged

		protected void OnPropertyChanged(string propertyName)
		{
			// This is the only per-instance event in the class. All the request events are static.
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region Request callers

		protected void OnRequestShowProjectHistory(object requestingViewModel)
		{
			if (RequestShowProjectHistory != null)
				RequestShowProjectHistory(this, new ShowEventArgs(requestingViewModel));
		}
		protected void OnRequestProjectProperties()
		{
			if (RequestProjectProperties != null)
				RequestProjectProperties(this, EventArgs.Empty);
		}

		protected void OnRequestHolderSelection()
		{
			if (RequestHolderSelection != null)
				RequestHolderSelection(this, EventArgs.Empty);
		}

		protected void OnRequestShowNewProject(ViewModelBase requestingViewModel)
		{
			if (RequestShowNewProject != null)
				RequestShowNewProject(this, new ShowEventArgs(requestingViewModel));
		}

		protected void OnRequestShowImportProject()
		{
			if (RequestShowImportProject != null)
				RequestShowImportProject(this, EventArgs.Empty);
		}

		protected void OnRequestFiducialList()
		{
			if (RequestFiducialList != null)
				RequestFiducialList(this, EventArgs.Empty);
		}

		protected LayerGroup OnRequestSelectLayerGroup(string title, PerseusProject project)
		{
			LayerGroup returnValue;
			// Only layer groups with the Editable flag are candidates.
			List<LayerGroup> editableLayerGroups = project.LayerGroups.Where(layerGroup => layerGroup.Permissions.HasFlag(LayerPermission.Editable)).ToList();
			// With exactly one editable group, it is chosen without asking the user. With zero or
			// several, the view is asked to choose. The result is null if no subscriber sets a
			// selection.
			if (editableLayerGroups.Count == 1)
				returnValue = editableLayerGroups[0];
			else
			{
				var returnEventArgs = new SelectLayerGroupEventArgs(title);
				if (RequestSelectLayerGroup != null)
					RequestSelectLayerGroup(this, returnEventArgs);
				returnValue = returnEventArgs.SelectedLayerGroup;
			}

			return returnValue;
		}

		protected void OnRequestShowProgress(WorkingAndProgressViewModel progressViewModel, bool isModal)
		{
			if (RequestShowProgress != null)
				RequestShowProgress(this, new ShowWorkingProgressEventArgs(progressViewModel, isModal));
		}

		protected void OnRequestShowWorking(WorkingAndProgressViewModel workingViewModel, bool isModal)
		{
			if (RequestShowWorking != null)
				RequestShowWorking(this, new ShowWorkingProgressEventArgs(workingViewModel, isModal));
		}

		protected void OnRequestClose()
		{
			if (RequestClose != null)
				RequestClose(this, EventArgs.Empty);
		}

		protected void OnRequestRestart(RestartEventArgs restartArgs)
		{
			if (RequestRestart != null)
				RequestRestart(this, restartArgs);
		}

		public void OnRequestAlignLayer(IVisibleLayer layer)
		{
			if (RequestAlignLayer != null)
				RequestAlignLayer(this, new AlignLayerEventArgs(layer, 0));
		}

		public void OnRequestAlignLayer(IVisibleLayer layer, int numPoints)
		{
			if (RequestAlignLayer != null)
				RequestAlignLayer(this, new AlignLayerEventArgs(layer, numPoints));
		}

		public void OnRequestAlignLayer(IVisibleLayer layer, IList<PointMapping> points)
		{
			if (RequestAlignLayer != null)
				RequestAlignLayer(this, new AlignLayerEventArgs(layer, points));
		}

		public void OnRequestGlobalAlignment()
		{
			if (RequestGlobalAlignment != null)
				RequestGlobalAlignment(this, new GlobalAlignmentEventArgs());
		}

		public void OnRequestGlobalAlignment(IList<ILayer> layers, bool setProjectAlignStatus = true)
		{
			if (RequestGlobalAlignment != null)
				RequestGlobalAlignment(this, new GlobalAlignmentEventArgs(layers,
					setProjectAlignStatus));
		}

		public void OnRequestGlobalAlignment(IList<ILayer> layers, int numPoints, bool setProjectAlignStatus = true)
		{
			if (RequestGlobalAlignment != null)
				RequestGlobalAlignment(this, new GlobalAlignmentEventArgs(layers, numPoints,
					setProjectAlignStatus));
		}

		public void OnRequestGlobalAlignment(IList<ILayer> layers, IList<PointMapping> points, bool setProjectAlignStatus = true)
		{
			if (RequestGlobalAlignment != null)
				RequestGlobalAlignment(this, new GlobalAlignmentEventArgs(layers, points,
					setProjectAlignStatus));
		}

		public void OnRequestFineAlignment(IList<ILayer> layers)
		{
			if (RequestFineAlignment != null)
				RequestFineAlignment(this, new GlobalAlignmentEventArgs(layers, true));
		}

		public void OnRequestAlignTiles(TileLayer tileLayer, int planeIndex, TileLayerSelection selection, bool useAllPlanes)
		{
			if (RequestAlignTiles != null)
				RequestAlignTiles(this, new AlignTilesEventArgs(tileLayer, planeIndex, selection, useAllPlanes));
		}
		public Bitmap OnRequestScreenshot()
		{
			ScreenshotRequestEventArgs args = new ScreenshotRequestEventArgs();
			if (RequestScreenshot != null)
			  RequestScreenshot(this, args);
			// The result is null when no subscriber supplies a bitmap.
			return args.Bitmap;
		}

		protected void OnShowMicroscopeControlsWindow()
		{
			if (ShowMicroscopeControlsWindow != null)
				ShowMicroscopeControlsWindow(this, EventArgs.Empty);
		}

		protected void OnHideMicroscopeControlsWindow()
		{
			if (HideMicroscopeControlsWindow != null)
				HideMicroscopeControlsWindow(this, EventArgs.Empty);
		}

		protected void OnRequestShowZStackBrowser()
		{
			if (RequestShowZStackBrowser != null)
				RequestShowZStackBrowser(this, EventArgs.Empty);
		}

		protected void OnShowRangeEdit(object sender)
		{
			if (ShowRangeEdit != null)
				ShowRangeEdit(sender, EventArgs.Empty);
		}

		protected void OnHideRangeEdit()
		{
			if (HideRangeEdit != null)
				HideRangeEdit(this, EventArgs.Empty);
		}

		protected void OnShowHolderAlignment(object sender)
		{
			if (ShowHolderAlignment != null)
				ShowHolderAlignment(sender, EventArgs.Empty);
		}

		protected void OnBeforeClose()
		{
			if (BeforeClose != null)
				BeforeClose(this, EventArgs.Empty);
		}

		protected void OnFiducialPrompt(HolderFiducialViewModel fiducialViewModel, bool retryPrompt, string infoText)
		{
			if (FiducialPrompt != null)
				FiducialPrompt(this, new FiducialPromptEventArgs() { FiducialViewModel = fiducialViewModel, RetryPrompt = retryPrompt, InfoText = infoText});
		}

		protected void OnRequestSaveSelection(AreaSelectionEventArgs area, string filename, ImageFormat fileFormat, System.Drawing.Size targetSize, bool addScaleBar)
		{
			if (RequestSaveSelection != null)
				RequestSaveSelection(this, new SaveSelectionRequestEventArgs(area, filename, fileFormat, targetSize, addScaleBar));
		}

        protected void OnShowTemplates()
        {
            if (ShowTemplates != null)
                ShowTemplates(this, EventArgs.Empty);
        }

        protected void OnCreateTemplate(TileSetTemplate template)
        {
            if (CreateTemplate != null)
                CreateTemplate(this, new EventArgs<TileSetTemplate>(template));
        }

		protected void OnRequestShowBugReport(object requestingViewModel)
		{
			if (RequestShowBugReport != null)
				RequestShowBugReport(this, new ShowEventArgs(requestingViewModel));
		}

		#region Asynchronous events

		/// <summary>
		/// The event reporting to the higher levels that a history window is required.
		/// </summary>
		public static event EventHandler<ShowEventArgs> RequestShowProjectHistory;

		/// <summary>
		/// The event reporting to the higher levels that a new project prompt is required.
		/// </summary>
		public static event EventHandler<ShowEventArgs> RequestShowNewProject;

		/// <summary>
		/// The event reporting to the higher levels that a import project prompt is required.
		/// </summary>
		public static event EventHandler RequestShowImportProject;

		/// <summary>
		/// Asks higher level (view-related) code to show the project properties view.
		/// </summary>
		public static event EventHandler RequestProjectProperties;

		/// <summary>
		/// Asks higher level (view-related) code to show the fiducial list view.
		/// </summary>
		public static event EventHandler RequestFiducialList;

		/// <summary>
		/// Asks higher level (view-related) code to show the holder selection view.
		/// </summary>
		public static event EventHandler RequestHolderSelection;

		/// <summary>
		/// Asks higher level (view-related) code to show a progress view.
		/// </summary>
		public static event EventHandler<ShowWorkingProgressEventArgs> RequestShowProgress;

		/// <summary>
		/// Asks higher level (view-related) code to show a working view.
		/// </summary>
		public static event EventHandler<ShowWorkingProgressEventArgs> RequestShowWorking;

		/// <summary>
		/// Asks higher level (view-related) code to close a view.
		/// </summary>
		public static event EventHandler RequestClose;

		/// <summary>
		/// Asks higher level (control related) code to restart the project.
		/// </summary>
		public static event EventHandler<RestartEventArgs> RequestRestart;

		public static event EventHandler<AlignLayerEventArgs> RequestAlignLayer;

		public static event EventHandler<GlobalAlignmentEventArgs> RequestGlobalAlignment;

		public static event EventHandler<GlobalAlignmentEventArgs> RequestFineAlignment;

		public static event EventHandler<AlignTilesEventArgs> RequestAlignTiles;

		public static event EventHandler<ScreenshotRequestEventArgs> RequestScreenshot;

		public static event EventHandler ShowMicroscopeControlsWindow;

		public static event EventHandler HideMicroscopeControlsWindow;

		public static event EventHandler<SelectLayerGroupEventArgs> RequestSelectLayerGroup;

        public static event EventHandler RequestShowZStackBrowser;

		public static event EventHandler ShowRangeEdit;

		public static event EventHandler HideRangeEdit;

		public static event EventHandler<FiducialPromptEventArgs> FiducialPrompt;

		public static event EventHandler ShowHolderAlignment;

		public static event EventHandler BeforeClose;

		public static event EventHandler<SaveSelectionRequestEventArgs> RequestSaveSelection;

		/// <summary>
		/// The event reporting to the higher levels that a bug report window is required.
		/// </summary>
		public static event EventHandler<ShowEventArgs> RequestShowBugReport;

		#endregion

		#endregion

		#region Utility methods

		protected string FormatByteSize(long size)
		{
			// Starts at the largest unit, 2^40 bytes, and steps down by 10 bits, one binary unit
			// each time. The loop stops at the first unit the size reaches. If none is reached,
			// shift ends at 0, which means plain bytes.
			int shift = 40;
			for (; shift > 0; shift -= 10)
			{
				// 1L keeps the shift in 64-bit arithmetic. A 32-bit 1 shifted by 40 or 30 would
				// not give 2^40 or 2^30.
				if (size >= 1L << shift)
					break;
			}

			string prefix;
			switch (shift)
			{
				case 40:
					prefix = "T";
					break;

				case 30:
					prefix = "G";
					break;

				case 20:
					prefix = "M";
					break;

				case 10:
					prefix = "K";
					break;

				case 0:
					prefix = "";
					break;

				// Unreachable, because the loop only leaves shift at 40, 30, 20, 10 or 0. This
				// branch is kept so that prefix is always assigned.
				default:
					prefix = "";
					break;
			}

			// Divides by the unit chosen above, e.g. 1536 bytes gives shift 10 and 1.5 KB. The
			// "0.#" format keeps at most one decimal, so 1048576 bytes prints as "1 MB". Sizes
			// under 1024, zero and negative values keep shift 0 and print as whole bytes, such as
			// "512 B".
			double val = (double)size / (1L << shift);
			return string.Format("{0:0.#} {1}B", val, prefix);
		}

		/// <summary>
		/// Parses a string comprised of 2 floating point coordinates seperated by a semi-colon into a PointD;
		/// the coordinates are written with a dot whatever the machine's regional settings
		/// </summary>
		/// <param name="cmd"></param>
		/// <returns></returns>
		public static PointD ParseCommandParameter(string cmd)
		{
			// Any input that is not two non-empty parts separated by ';' returns PointD.NULL
			// instead of throwing. Text after a second ';' is ignored.
			var point = PointD.NULL;
			// A null cmd throws here before any check is made.
			var arr = cmd.Split(';');
			if (arr.Length >= 2 && !string.IsNullOrEmpty(arr[0]) && !string.IsNullOrEmpty(arr[1]))
				point = new PointD(double.Parse(arr[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(arr[1], System.Globalization.CultureInfo.InvariantCulture));
			return point;
		}

		public static event EventHandler<EventArgs<TileSetTemplate>> CreateTemplate;

		public static event EventHandler ShowTemplates;

		#endregion
	}
}
