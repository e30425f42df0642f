using System.ComponentModel;

using System.Collections.Generic;
using System.Linq;

using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;

using Adapters = Rendario.Applications.Perseus.Plugin.Services.Adapters;
using ITileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// Provides support for creation of a tileset for tile layer classes.
    /// </summary>
    public class TileSetCreateViewModel : ViewModelBase, IDataErrorInfo
    {
        #region Data
        
        /// <summary>
        /// Used both as the change-notification name and as the error dictionary key, so it must
        /// match the TileLayerName property exactly or bindings will not see validation errors.
        /// </summary>
        private const string tileLayerNamePropertyName = "TileLayerName";
        
        private IPerseusApplication application;
        private IPluginContainer pluginContainer;
        private ITileSetTemplatesSettings templatesSettings;
        
        private List<TileLayerManagerItem> tileLayerManagerItems;
        private TileLayerManagerItem selectedTileLayerManagerItem;
        
        private IList<TileSetTemplateItem> tileSetTemplateItems;
        private TileSetTemplateItem selectedTileSetTemplateItem;
        
        private RelayCommand okCommand;
        
        private bool dialogResult;
        
        /// <summary>
        /// Static so the last accepted name and manager survive from one dialog instance to the
        /// next; they are only written when OK is executed.
        /// </summary>
        private static string lastUsedTileLayerName;
        private static ITileLayerManager lastUsedTileLayerManager;

        #region IDataErrorInfo
        
        /// <summary>
        /// Keyed by property name; a property is in error exactly when it has an entry, so
        /// RemoveError before revalidation is what clears a stale message.
        /// </summary>
        private Dictionary<string, string> errors
            = new Dictionary<string, string>();
        
        #endregion
        
        #region Individual Properties

        private string tileLayerName;
        
        private bool okEnabled;
        
        #endregion
        
        #endregion
        
        #region Construction
        
        /// <summary>
        /// Create a new instance of the <see cref="TileSetCreateViewModel"/>.
        /// </summary>
        /// <param name="application">
        /// An <see cref="IPerseusApplication"/> that provides access to services.
        /// </param>
        /// <param name="initialTileLayerManager">
        /// An <see cref="ITileLayerManager"/> that should be initially selected
        /// in the dialog box. If this value is null then the last used tile layer manager
        /// will be used if available. If the last used tile layer manager is not available
        /// the current tile layer manager will be used.
        /// </param>
        /// <param name="initialTileLayerName">
        /// The initial <see cref="TileLayerName"/>. If null, use the default name from the
        /// selected <see cref="SelectedTileLayerManager"/>.
        /// </param>
        public TileSetCreateViewModel(IPerseusApplication application, ITileLayerManager initialTileLayerManager = null, string initialTileLayerName = null)
        {
            this.application = application;
            // The plugin container provides access to tile layer managers.
            pluginContainer = application.PluginContainer;
            // Access the settings from the application configuration manager.
            templatesSettings 
                = application.ConfigurationManager.GetSettings<ITileSetTemplatesSettings>();
            
            #region Tile Layer Manager
            
            // Get the plugins whose user creatable property is true.
            tileLayerManagerItems = new List<TileLayerManagerItem>();
            // Null the selected plugin so changes will be recognized.
            SelectedTileLayerManagerItem = null;
            // Precedence for the initial manager is: explicit argument, then the last accepted
            // manager, then the container's current service.
            if (initialTileLayerManager == null)
            {
                // If there is no initial tile layer manager use the last used 
                // tile layer manager if available. Otherwise use the current tile layer manager.
                if (lastUsedTileLayerManager != null)
                {
                    initialTileLayerManager = lastUsedTileLayerManager;
                }
                else
                {
                    initialTileLayerManager = pluginContainer.GetCurrentService
                        <ITileLayerManager>();
                }
            }
            // Compute the filtered list of tile layer managers that are 
            // user creatable and add the appropriate view models.
            foreach (ITileLayerManager tlm in pluginContainer.GetServices<ITileLayerManager>())
            {
                // Managers that are not user creatable are never listed, so an initial manager
                // that is not user creatable cannot be selected and the first listed item is used
                // instead.
                if (tlm.IsUserCreatable)
                {
                    TileLayerManagerItem item = new TileLayerManagerItem(tlm);
                    tileLayerManagerItems.Add(item);
                    // Select this item if it corresponds to the initialTileLayerManager.
                    if (tlm == initialTileLayerManager)
                    {
                        // The selection setter resets TileLayerName to this manager's default and
                        // rebuilds the templates, so the name chosen below must be assigned after
                        // this loop or it would be overwritten.
                        SelectedTileLayerManagerItem = item;
                    }
                }
            }
            // If there was no initial tile layer manager use the first item.
            if (SelectedTileLayerManagerItem == null && TileLayerManagerItems.Count > 0)
            {
                // Stays null when no manager is user creatable; the setter then disables the OK
                // command.
                SelectedTileLayerManagerItem = TileLayerManagerItems[0];
            }
            // The SelectedTileLayerManager will now contain the initial value.
            
            #endregion
            
            #region Tile Layer Identity
            
            if (initialTileLayerName == null)
            {
                // The last used name is taken whenever any manager was accepted before, even if
                // the manager selected above differs from it.
                if (lastUsedTileLayerManager != null)
                {
                    // Use the last used name if the last used tile layer manager was being used.
                    TileLayerName = lastUsedTileLayerName;
                }
                else if (selectedTileLayerManagerItem != null)
                {
                    // Use the default name if the last used tile layer manager is not available.
                    TileLayerName = selectedTileLayerManagerItem.TileLayerManager.TileLayerDefaultName;
                }
                else 
                {
                    // Only reached when no manager is selected; the setter still validates this
                    // fallback name.
                    TileLayerName = "TileLayer";
                }
            }
            else
            {
                TileLayerName = initialTileLayerName;
            }
            
            #endregion
            
            // Runs again even though the selection setter already called it, so templates are
            // populated even when the selection stayed null and the setter skipped its body.
            UpdateTemplates();
        }

        #endregion
        
        #region Tile Layer Identity

        /// <summary>
        /// Obtain the name of the tile layer as entered by the user.
        /// </summary>
        public string TileLayerName
        {
            get 
            { 
                return tileLayerName; 
            }
            set 
            {
                tileLayerName = value;
                // Validation precedes notification, so a view that re-reads the errors on the
                // name change sees the error of the new name.
                ValidateTileLayerName();
                OnPropertyChanged(tileLayerNamePropertyName);
            }
        }
        
        #endregion
        
        #region Tile Layer Manager
        
        /// <summary>
        /// Obtain the tile layer manager items associated with managers that are
        /// available for user selection. This list may be empty when input
        /// is required. In this case the input should be disabled. This
        /// list should not be empty for normal operation.
        /// </summary>
        public IList<TileLayerManagerItem> TileLayerManagerItems
        {
            get 
            { 
                return tileLayerManagerItems; 
            }
        }
        
        /// <summary>
        /// Obtain the selected tile layer manager item. This value should
        /// never be null for normal operation.
        /// </summary>
        public TileLayerManagerItem SelectedTileLayerManagerItem
        {
            get 
            { 
                return selectedTileLayerManagerItem; 
            }
            set 
            {
                // Reassigning the same item skips the name reset and template rebuild, but the OK
                // command's executable state below is refreshed on every assignment.
                if (selectedTileLayerManagerItem != value)
                {
                    selectedTileLayerManagerItem = value;
                    OnPropertyChanged("SelectedTileLayerManagerItem");
                    OnPropertyChanged("SelectedTileLayerManager");
                    // Tile layer manager changed so update the tile layer name.
                    if (selectedTileLayerManagerItem != null)
                    {
                        // Switching manager always discards the name the user typed in favour of
                        // the new manager's default.
                        TileLayerName = selectedTileLayerManagerItem.TileLayerManager.TileLayerDefaultName;
                    }
                    // Tile layer manager changed so update the set of templates.
                    UpdateTemplates();
                }
                OkCommand.SetCanExecute(selectedTileLayerManagerItem != null);
            }
        }
        
        /// <summary>
        /// Obtain the selected tile layer manager. This value should
        /// never be null for normal operation.
        /// </summary>
        public ITileLayerManager SelectedTileLayerManager
        {
            get 
            {
                if (SelectedTileLayerManagerItem != null)
                {
                    return SelectedTileLayerManagerItem.TileLayerManager; 
                }
                return null;
            }
        }
        
        public bool TileLayerManagersAvailable
        {
            get 
            {
                return tileLayerManagerItems != null
                    && tileLayerManagerItems.Count > 0;
            }
        }
        
        #endregion
        
        #region Templates

        /// <summary>
        /// Cause the tileset template items to reflect the currently selected tile layer manager.
        /// </summary>
        private void UpdateTemplates()
        {
            // Both a null manager and a manager that does not implement ITileSetTemplateManager
            // leave the template list null, which disables the template combo box.
            if (SelectedTileLayerManager == null || !(SelectedTileLayerManager is ITileSetTemplateManager))
            {
                // Not a manager that accepts templates.
                SelectedTileSetTemplateItem = null;
                TileSetTemplateItems = null;
                return;
            }
            
            List<TileSetTemplateItem> items = new List<TileSetTemplateItem>();

            // Templates come from the application's tile layer manager, while serviceability is
            // judged by the selected manager.
            foreach (TileSetTemplate t in application.TileLayerManager.Templates.Where(t => t.IsDefault))
            {
                // Get a template adapter so the class being handled by the tileset template manager can be tested.
                ITileSetTemplate templateAdapter = Rendario.Applications.Perseus.Plugin.Services.Adapters.CreateAdapter(t);
                
                if ((SelectedTileLayerManager as ITileSetTemplateManager).CanServe(templateAdapter))
                {
                    items.Add(new TileSetTemplateItem(t));
                    // Only the first servable default is taken, so it always ends up at index 0.
                    break; // Should be only one default.
                }
            }
            // A null-template item stands in for the default, so index 0 is always the default
            // slot and SelectedTileSetTemplate can be null in normal operation.
            if (items.Count == 0)
            {
                // A default item must always be present. Add a placeholder.
                items.Add(new TileSetTemplateItem(null));
            }
           
            // Add remaining items at end of list.
            foreach (TileSetTemplate t in application.TileLayerManager.Templates.Where(t => !t.IsDefault))
            {
                // Get a template adapter so the class being handled by the tileset template manager can be tested.
                ITileSetTemplate templateAdapter = Adapters.CreateAdapter(t);
                
                // Add to list if this is an acceptable template.
                if ((SelectedTileLayerManager as ITileSetTemplateManager).CanServe(templateAdapter))
                {
                    items.Add(new TileSetTemplateItem(t));
                }
            }
            
            TileSetTemplateItems = items;
            // Always true here because the default slot is added above; the else branch is only a
            // guard.
            if (TileSetTemplateItems.Count > 0)
            {
                SelectedTileSetTemplateItem = TileSetTemplateItems[0];
            }
            else
            {
                SelectedTileSetTemplateItem = null;
            }
        }
        
        /// <summary>
        /// Obtain a the template items that are
        /// available for use with the tileset manager. 
        /// </summary>
        public IList<TileSetTemplateItem> TileSetTemplateItems
        {
            get 
            { 
                return tileSetTemplateItems; 
            }
            set
            {
                // Compares references, so each rebuild raises both notifications because a new
                // list is always assigned.
                if (tileSetTemplateItems != value)
                {
                    tileSetTemplateItems = value;
                    OnPropertyChanged("TileSetTemplateItems");
                    OnPropertyChanged("TileSetTemplatesEnabled");
                }
            }
        }
        
        /// <summary>
        /// Obtain the selected tileset template item. This value is
        /// not guaranteed to be non-null.
        /// </summary>
        public TileSetTemplateItem SelectedTileSetTemplateItem
        {
            get 
            { 
                return selectedTileSetTemplateItem; 
            }
            set 
            {
                if (selectedTileSetTemplateItem != value)
                {
                    selectedTileSetTemplateItem = value;
                    OnPropertyChanged("SelectedTileSetTemplateItem");
                    OnPropertyChanged("SelectedTileSetTemplate");
                }
            }
        }
        
        /// <summary>
        /// Obtain the selected tileset template. Not
        /// guaranteed to be nonnull. May be null if
        /// SelectedTemplateItem is null or if the
        /// the <see cref="TileSetTemplateItem.TileSetTemplate"/> is null.
        /// This value may also be null in normal
        /// operation where the default specifies a null tileset template.
        /// </summary>
        public TileSetTemplate SelectedTileSetTemplate
        {
            get 
            {
                if (SelectedTileSetTemplateItem != null)
                {
                    return SelectedTileSetTemplateItem.TileSetTemplate;
                }
                return null;
            }
        }
        
        /// <summary>
        /// Determines whether the combo box presenting the list of
        /// tileset templates is enabled or not.
        /// </summary>
        public bool TileSetTemplatesEnabled
        {
            get 
            {
                return TileSetTemplateItems != null
                    && TileSetTemplateItems.Count > 0;
            }
        }
        
        #endregion
        
        #region Command Coordination

        /// <summary>
        /// Obtain a value that indicates whether the OK button
        /// in the dialog is enabled or not.
        /// </summary>
        public bool OkEnabled
        {
            get { return okEnabled; }
            private set
            {
                if (okEnabled != value)
                {
                    okEnabled = value;
                    OnPropertyChanged("OkEnabled");
                }
            }
        }

        /// <summary>
        /// Obtain a command that can be issued to
        /// accept the view model's contents.
        /// This is typically connected to the
        /// 'OK' button and enabled by the
        /// <see cref="OkEnabled"/> properties.
        /// </summary>
        public RelayCommand OkCommand
        {
            get
            {
                // Created lazily and reused so the OK button binding and the setter's
                // SetCanExecute act on the same command instance.
                return okCommand ?? (okCommand = new
                    RelayCommand(param => Ok()));
            }
        }

        /// <summary>
        /// Accept the view model's contents.
        /// </summary>
        private void Ok()
        {
            // Remembered only on acceptance; cancelling leaves the previous values for the next
            // dialog.
            lastUsedTileLayerName = TileLayerName;
            lastUsedTileLayerManager = SelectedTileLayerManager;
            dialogResult = true;
        }
        
        /// <summary>
        /// Obtain or set the dialog result that is used
        /// to set the window's DialogResult property
        /// that in turn controls the dialog's
        /// modal behavior.
        /// </summary>
        public bool DialogResult
        {
            get { return dialogResult; }
            set { dialogResult = value; }
        }
        
        #endregion
        
        #region IDataErrorInfo - Core

        /// <summary>
        /// Obtain the error associated with
        /// the entire view model. This is always null.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        /// <summary>
        /// Obtain the error associated with the specified
        /// property.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property for which an
        /// error is required.
        /// </param>
        /// <returns>
        /// A string containing the error message or
        /// null if the specified property has no
        /// associated error.
        /// </returns>
        public string this[string propertyName]
        {
            get
            {
                // Return the error message if available.
                if (errors.ContainsKey(propertyName))
                {
                    return errors[propertyName];
                }
                else
                {
                    // No error reported for this property.
                    return null;
                }
            }
        }

        /// <summary>
        /// Report an error associated with a specified property.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property that has the error.
        /// </param>
        /// <param name="error">
        /// The error message describing the problem
        /// with the specified property.
        /// </param>
        private void AddError(string propertyName, string error)
        {
            errors[propertyName] = error;
        }

        /// <summary>
        /// Get an indication of whether an error is present on a
        /// specified property.
        /// </summary>
        /// <param name="propertyName">
        /// The property for which an error indication
        /// is required.
        /// </param>
        /// <returns>
        /// True if the property has an error. False otherwise.
        /// </returns>
        private bool HasError(string propertyName)
        {
            return errors.ContainsKey(propertyName);
        }
        
        /// <summary>
        /// Remove an error associated with a 
        /// property from the set of property errors.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property from which an
        /// error is to be removed.
        /// </param>
        private void RemoveError(string propertyName)
        {
            errors.Remove(propertyName);
        }

        #endregion
        
        #region IDataErrorInfo - Tile Layer Name validation
        
        /// <summary>
		/// Ensure that the <see cref="TileLayerName"/> is valid.
		/// </summary>
        private void ValidateTileLayerName()
        {
            RemoveError(tileLayerNamePropertyName);
            
            string error = string.Empty;
            // error is only read when the name is invalid.
            if (FileNameHelper.IsInvalid(tileLayerName, tileLayerNamePropertyName, out error))
            {
                AddError(tileLayerNamePropertyName, error);
            }
            
            // OkEnabled tracks only name validity; whether a manager is selected is reported
            // separately through OkCommand.
            OkEnabled = !HasError(tileLayerNamePropertyName);
        }

        
        #endregion
    }
}
