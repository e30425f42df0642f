using System;
using System.Windows.Input;

using System.Collections.Generic;
using System.Collections.ObjectModel;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;

using Adapters = Rendario.Applications.Perseus.Plugin.Services.Adapters;
using ITileLayerManager = Rendario.Applications.Perseus.Interfaces.ITileLayerManager;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// Lists the tile layer manager's templates for editing and deletion, keeping the default
    /// template first.
    /// </summary>
    public class TileSetTemplatesViewModel : ViewModelBase
    {
        private ITileLayerManager tileLayerManager;
        private IUIPluginContainer uiPluginContainer;
        
        private ObservableCollection<TileSetTemplate> templates
            = new ObservableCollection<TileSetTemplate>();
        private TileSetTemplate currentTemplate;
        private object settingsContent;
        private ICommand deleteCommand;
        private bool deleteEnabled;
        private bool displayNameIsEditable;
        
        /// <summary>
        /// Construct a new instance of the <see cref="TileSetTemplatesViewModel"/>.
        /// </summary>
        /// <param name="tileLayerManager">
        /// A <see cref="ITileLayerManager"/> that will be used to execute
        /// commands of this view model.
        /// </param>
        /// <param name="uiPluginContainer">
        /// A <see cref="IUIPluginContainer"/> that will be used to provide 
        /// service and UI plugins.
        /// </param>
        public TileSetTemplatesViewModel(ITileLayerManager tileLayerManager, IUIPluginContainer uiPluginContainer)
        {
            this.tileLayerManager = tileLayerManager;
            this.uiPluginContainer = uiPluginContainer;
            
            Initialize();
        }
        
        /// <summary>
        /// Initialize the view models.
        /// </summary>
        private void Initialize()
        {
            // Listen to any changes in the tile layer manager's set of templates.
            tileLayerManager.TemplatesChanged += tileLayerManager_TemplatesChanged;
            
            UpdateTemplates();
        }

        /// <summary>
        /// Keep the view model's <see cref="Templates"/> synchronized with the
        /// manager's set of templates.
        /// </summary>
        /// <param name="sender">The event sender</param>
        /// <param name="e">Unrelevant event arguments</param>
        private void tileLayerManager_TemplatesChanged(object sender, EventArgs e)
        {
            UpdateTemplates();
        }
        
        /// <summary>
        /// Synchronize the <see cref="Templates"/> collection with the
        /// set of templates in the tile layer manager.
        /// </summary>
        private void UpdateTemplates()
        {
            IList<TileSetTemplate> tileLayerTemplates = tileLayerManager.Templates;
            
            // Determine if templates have been removed.
            // Save a list of all templates removed from the manager.
            List<TileSetTemplate> removedTemplates = new List<TileSetTemplate>();
            
            // Removals are collected first because the Templates collection cannot be modified
            // while it is being enumerated.
            foreach (TileSetTemplate template in Templates)
            {
                if (!tileLayerTemplates.Contains(template))
                {
                    removedTemplates.Add(template);
                }
            }
            // Reset the current template if it is in the list of removed templates.
            if (CurrentTemplate != null && removedTemplates.Contains(CurrentTemplate))
            {
                CurrentTemplate = null;
            }
            // Remove all referenced template items from the view model's template list.
            foreach (TileSetTemplate t in removedTemplates)
            {
                Templates.Remove(t);
            }
            
            // Determine if templates have been added.
            // Save the added template as the current template.
            foreach (TileSetTemplate template in tileLayerTemplates)
            {
                // When several templates are new, the last one added becomes current; on the first
                // call from Initialize that is the last template in the manager's list.
                if (!Templates.Contains(template))
                {
                    Templates.Add(template);
                    CurrentTemplate = template;
                }
            }
            // Move the default template to the front of the list if necessary.
            for (int i = 0; i < Templates.Count; i++)
            {
                TileSetTemplate t = Templates[i];
                if (t.IsDefault)
                {
                    if (i == 0)
                    {
                        break;
                    }
                    Templates.Remove(t);
                    Templates.Insert(0, t);
                    break;
                }
            }
        }
        
        /// <summary>
        /// Initialize the <see cref="CurrentTemplate"/>
        /// when a view shows the templates.
        /// </summary>
        public void InitializeCurrentTemplate()
        {
            // Selecting the first template updates the settings through the CurrentTemplate
            // setter; otherwise the settings content is refreshed explicitly because the setter
            // would not fire for an unchanged value.
            if (CurrentTemplate == null && Templates.Count > 0)
            {
                CurrentTemplate = Templates[0];
            }
            else
            {
                UpdateSettingsContent();
            }
        }
        
        /// <summary>
        /// Find the <see cref="ITileSetTemplateControl"/> plugin that will be used to service the
        /// <see cref="TileSetTemplate"/> and its managing <see cref="ITileSetTemplateManager"/>.
        /// </summary>
        private void UpdateSettingsContent()
        {
            if (CurrentTemplate == null)
            {
                SettingsContent = null;
            }
            else
            {
                ITileSetTemplate currentTemplateAdapter = Adapters.CreateAdapter(CurrentTemplate);
                
                IList<ITileSetTemplateControl> controls = 
                    uiPluginContainer.GetControlInterfaces<ITileSetTemplateControl>();
                bool found = false;

                // The first control that can serve the template wins, so the order of controls
                // returned by the container decides which one is used.
                foreach (ITileSetTemplateControl control in controls)
                {
                    if (control.CanServe(currentTemplateAdapter))
                    {
                        // Marked as existing because only templates already held by the manager
                        // are shown here.
                        control.TemplateIsNew = false;
                        control.Serve(currentTemplateAdapter);
                        SettingsContent = control.Control;
                        found = true;
                        break;
                    }
                }
                
                // A template no control can serve shows no settings view rather than the previous
                // template's view.
                if (!found)
                {
                    SettingsContent = null;
                }
            }
        }
        
        /// <summary>
        /// Obtain the collection of currently available templates.
        /// </summary>
        public ObservableCollection<TileSetTemplate> Templates
        {
            get
            {
                return templates;
            }
        }
        
        /// <summary>
        /// Obtain or set the template to be edited. May be null.
        /// </summary>
        public TileSetTemplate CurrentTemplate
        {
            get
            {
                return currentTemplate;
            }
            set
            {
                if (currentTemplate != value)
                {
                    currentTemplate = value;
                    
                    // Cannot accept name changes for the default template.
                    DisplayNameIsEditable = currentTemplate != null
                        && !currentTemplate.IsDefault;
                    // Cannot delete the defaul template.
                    DeleteEnabled = currentTemplate != null
                        && !currentTemplate.IsDefault;
                        
                    OnPropertyChanged("CurrentTemplate");
                    
                    // Get the appropriate view for the template.
                    UpdateSettingsContent();
                }
            }
        }
        
        /// <summary>
        /// Obtain the control that presents the view for changing
        /// the settings associated with the <see cref="TileSetTemplate"/>
        /// associated with the <see cref="ITileSetTemplateManager"/>.
        /// </summary>
        public object SettingsContent
        {
            get
            {
                return settingsContent;
            }
            set
            {
                if (settingsContent != value)
                {
                    settingsContent = value;
                    
                    OnPropertyChanged("SettingsContent");
                }
            }
        }
        
        public ICommand DeleteCommand
        {
            get
            {
                return deleteCommand ?? (deleteCommand
                    = new RelayCommand(param => DeleteCurrentTemplate()));
            }
        }
        
        /// <summary>
        /// Obtain or set whether the template can be deleted or not.
        /// </summary>
        public bool DeleteEnabled
        {
            get
            {
                return deleteEnabled;
            }
            set
            {
                if (deleteEnabled != value)
                {
                    deleteEnabled = value;
                    
                    OnPropertyChanged("DeleteEnabled");
                }
            }
        }
        
        public bool DisplayNameIsEditable
        {
            get
            {
                return displayNameIsEditable;
            }
            set
            {
                if (displayNameIsEditable != value)
                {
                    displayNameIsEditable = value;
                    
                    OnPropertyChanged("DisplayNameIsEditable");
                }
            }
        }
        
        /// <summary>
        /// Delete the <see cref="CurrentTemplate"/>. Cannot
        /// delete the default template.
        /// </summary>
        private void DeleteCurrentTemplate()
        {
            // Throws NullReferenceException if invoked with no current template; the command
            // itself does not check DeleteEnabled.
            if (CurrentTemplate.IsDefault)
            {
                throw new InvalidOperationException("Cannot delete the default template.");
            }
            
            // The manager's TemplatesChanged event then drives the removal from Templates and
            // clears CurrentTemplate.
            tileLayerManager.RemoveTemplate(CurrentTemplate);
        }
    }
}
