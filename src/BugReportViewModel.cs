/*
 * Collects a bug description, contact name and contact email for a bug report dialog, validates
 * each field as it is set, and reports problems through IDataErrorInfo so bound fields can show
 * them. Every setter stores its value, raises its change notification and then reruns that field's
 * validation. Each validator rewrites the field's entry in a shared error dictionary and
 * recomputes GenerateEnabled from all three entries. The generate command passes the current
 * values to BugReport.GenerateBugReport, together with the application found on the main window's
 * view model.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Mail;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.App;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class BugReportViewModel : ViewModelBase, IDataErrorInfo
    {
        #region Private Fields

        /// <summary>
        /// These are the keys of the error dictionary and also the names raised in change
        /// notifications, so each must match its property name for a bound field to find its error.
        /// </summary>
        const string budDescriptionPropertyName = "BugDescription";
        const string contactNamePropertyName = "ContactName";
        const string contactEmailProperyName = "ContactEmail";

        /// <summary>
        /// Maps a property name to its current message; a missing key means that field is valid.
        /// </summary>
        Dictionary<string, string> errors;

        string bugDescription;
        string contactName;
        string contactEmail;
        bool generateEnabled;
        ICommand generateBugReportCommand;

        #endregion

        #region Public Properties

        public string WindowCaption { get; protected set; }

        public string BugDescription
        {
            get { return bugDescription; }
            // Validation runs after the notification, so GenerateEnabled may change just after the
            // field reports its new value.
            set
            {
                bugDescription = value;
                OnPropertyChanged(budDescriptionPropertyName);
                ValidateBugDescription();
            }
        }

        public string ContactName
        {
            get { return contactName; }
            set
            {
                contactName = value;
                OnPropertyChanged(contactNamePropertyName);
                ValidateContactName();
            }
        }

        public string ContactEmail
        {
            get { return contactEmail; }
            set
            {
                contactEmail = value;
                OnPropertyChanged(contactEmailProperyName);
                ValidateContactEmail();
            }
        }

        /// <summary>
        /// Raised only on a real change, because the validators assign this on every call.
        /// </summary>
        public bool GenerateEnabled
        {
            get { return generateEnabled; }
            set
            {
                if (generateEnabled != value)
                {
                    generateEnabled = value;
                    OnPropertyChanged("GenerateEnabled");
                }
            }
        }

        #endregion

        #region Constructor        

        /// <summary>
        /// Every field is validated here, so a field the user never touches still holds its
        /// error and GenerateEnabled stays false until all fields are valid.
        /// </summary>
        public BugReportViewModel(string description = "")
        {
            WindowCaption = "Bug Report";
            errors = new Dictionary<string, string>();
            bugDescription = description;
            ValidateBugDescription();
            ValidateContactName();
            ValidateContactEmail();
        }

        #endregion

        #region Public Commands

        public ICommand GenerateBugReportCommand
        {
            get
            {
                // Built on first read, so the application is looked up from
                // Application.Current.MainWindow's DataContext only once. If that context is not a
                // MainWindowViewModel or has no application, null is passed to the report.
                if (generateBugReportCommand == null)
                {
                    //find the perseus application
                    IPerseusApplication perseus = null;
                    MainWindowViewModel mwViewModel = Application.Current.MainWindow.DataContext as MainWindowViewModel;
                    if (mwViewModel != null && mwViewModel.PerseusApplication != null)
                    {
                        perseus = mwViewModel.PerseusApplication;
                    }
                    BugReport app = new BugReport();
                    // The lambda reads the properties when the command runs, not when it is built,
                    // so the latest text is sent.
                    generateBugReportCommand = new RelayCommand(param => app.GenerateBugReport(perseus,
                        BugDescription, ContactName, ContactEmail));
                }
                return generateBugReportCommand;
            }
        }

        #endregion

        #region IDataErrorInfo

        public string Error
        {
            // Null means there is no object-level error; every message is kept per property.
            get { return null; }
        }

        public string this[string propertyName]
        {
            // Returns null for a valid or unknown property name, which bindings treat as no error.
            get { return errors.ContainsKey(propertyName) ? errors[propertyName] : null; }
        }

        #endregion

        #region Private Methods

        private void AddError(string propertyName, string error)
        {
            // The indexer assignment overwrites any earlier message under the same key instead of
            // throwing on a duplicate.
            errors[propertyName] = error;
        }

        private bool HasError(string propertyName)
        {
            return errors.ContainsKey(propertyName);
        }

        private void RemoveError(string propertyName)
        {
            errors.Remove(propertyName);
        }

        private void ValidateBugDescription()
        {
            // The old entry is removed first, so a corrected value drops its message.
            RemoveError(budDescriptionPropertyName);

            if (string.IsNullOrEmpty(bugDescription))
            {
                AddError(budDescriptionPropertyName, "A description is required");
            }

            //set whether the generate button should be enabled
            GenerateEnabled = !(HasError(budDescriptionPropertyName) || HasError(contactNamePropertyName)
                || HasError(contactEmailProperyName));
        }

        private void ValidateContactName()
        {
            RemoveError(contactNamePropertyName);

            if (string.IsNullOrEmpty(contactName))
            {
                AddError(contactNamePropertyName, "A contact name is required");
            }

            //set whether the generate button should be enabled
            GenerateEnabled = !(HasError(budDescriptionPropertyName) || HasError(contactNamePropertyName)
                || HasError(contactEmailProperyName));
        }

        private void ValidateContactEmail()
        {
            RemoveError(contactEmailProperyName);

            if (string.IsNullOrEmpty(contactEmail))
            {
                AddError(contactEmailProperyName, "An email address is required");
            }
            else
            {
                // Only a given address is parsed, so an empty one keeps the "required" message.
                try
                {
                    // The MailAddress constructor throws on text it cannot parse as an address;
                    // the created instance itself is not used.
                    MailAddress m = new MailAddress(contactEmail);
                }
                catch
                {
                    // The catch takes any exception, so every parse failure gives this one
                    // message.
                    AddError(contactEmailProperyName, "Email address is not valid");
                }
            }

            //set whether the generate button should be enabled
            GenerateEnabled = !(HasError(budDescriptionPropertyName) || HasError(contactNamePropertyName)
                || HasError(contactEmailProperyName));
        }

        #endregion
    }
}
