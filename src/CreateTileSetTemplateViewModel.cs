/*
 * Backs a dialog for creating a tile set template. Assigning Template looks for a plugin control
 * that can edit it, and the store command hands the template to the tile layer manager. The
 * template is wrapped with Adapters.CreateAdapter, and the plugin container's
 * ITileSetTemplateControl implementations are asked in order whether they can serve that adapter.
 * The first one that can is marked as editing a new template, receives the adapter, and its
 * Control is shown through SettingsContent; with no template, or no matching control, nothing is
 * shown.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rendario.Types;
using Rendario.Common;
using Rendario.Applications.Common;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common.LargeImage;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using ITileLayerManager = Rendario.Applications.Perseus.Interfaces.ITileLayerManager;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// View model for dialog box that allow the user to create a new tileset template.
    /// </summary>
    public class CreateTileSetTemplateViewModel : ViewModelBase
    {
        /// <summary>
        /// Receives the template when StoreCommand runs.
        /// </summary>
        ITileLayerManager tileLayerManager;
        /// <summary>
        /// Source of the plugin controls that edit template settings.
        /// </summary>
        IUIPluginContainer uiPluginContainer;
        TileSetTemplate template;
        object settingsContent;
        ICommand storeCommand;

        /// <summary>
        /// Create tileset template view model ctor
        /// </summary>
        /// <param name="tileLayerManager"></param>
        /// <param name="uiPluginContainer"></param>
        public CreateTileSetTemplateViewModel(ITileLayerManager tileLayerManager, IUIPluginContainer uiPluginContainer)
        {
            this.tileLayerManager = tileLayerManager;
            this.uiPluginContainer = uiPluginContainer;
        }

        /// <summary>
        /// Update the settings content based on the current template.
        /// </summary>
        void UpdateSettingsContent()
        {
            if (Template == null)
            {
                SettingsContent = null;
                return;
            }

            // A fresh adapter is built for every template change.
            ITileSetTemplate adapter = Adapters.CreateAdapter(Template);
            IList<ITileSetTemplateControl> controls = uiPluginContainer.GetControlInterfaces<ITileSetTemplateControl>();
            bool foundControl = false;

            foreach (ITileSetTemplateControl control in controls)
            {
                if (control.CanServe(adapter))
                {
                    // The flag is set before Serve, so it is already in place when the control
                    // receives the adapter.
                    control.TemplateIsNew = true;
                    control.Serve(adapter);
                    SettingsContent = control.Control;
                    foundControl = true;
                    // Only the first matching control is used; the controls after it are not
                    // asked.
                    break;
                }
            }
            
            if (!foundControl)
            {
                // Clears any control left from an earlier template when no plugin can serve this
                // one.
                SettingsContent = null;
            }
        }
        
        /// <summary>
        /// Store the current template in the list of templates.
        /// </summary>
        void StoreTemplate()
        {
            // With no template the command does nothing.
            if (Template != null)
            {
                tileLayerManager.AddTemplate(Template); 
            }
        }
       
        /// <summary>
        /// The bound template
        /// </summary>
        public TileSetTemplate Template
        {
            get { return template; }
            set
            {
                // Only a changed template rebuilds the settings content.
                if (template != value)
                {
                    template = value;
                    UpdateSettingsContent();
                }
            }
        }

        /// <summary>
        /// Gets the controls displaying the tileset template settings currently.
        /// </summary>
        public object SettingsContent
        {
            get { return settingsContent; }
            set
            {
                if (settingsContent != value)
                {
                    settingsContent = value;
                    OnPropertyChanged("SettingsContent");
                }
            }
        }

        /// <summary>
        /// Gets the store command
        /// </summary>
        public ICommand StoreCommand
        {
            get
            {
                if (storeCommand == null)
                {
                    // Built on first read and reused afterwards.
                    storeCommand = new RelayCommand(param => StoreTemplate());
                }
                return storeCommand;
            }
        }    
    }       
}
