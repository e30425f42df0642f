/*
 * Builds one entry of a tile layer's template menu. A null template gives an entry that creates a
 * new template from the layer. Any other template gives an entry that copies the layer into that
 * existing template through the tile layer manager. A template-bound entry subscribes to the
 * template's PropertyChanged so that its Text follows the template's DisplayName. Reset must be
 * called before the entry is dropped, so the template no longer holds it through that
 * subscription.
 */
namespace Rendario.Applications.Perseus.ViewModels.LayerControlViewModels
{
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;
    using System.ComponentModel;

    public partial class TemplateMenuItem : ViewModelBase
    {
        #region Private Fields

        private ITileLayerManager tileLayerManager;

        private TileLayer tileLayer;

        private TileSetTemplate template;

        private string text;
        #endregion

        #region Constructors

        public TemplateMenuItem(ITileLayerManager tileLayerManager, TileLayer tileLayer, TileSetTemplate template)
        {
            this.tileLayerManager = tileLayerManager;
            this.tileLayer = tileLayer;
            this.template = template;

            // The null check picks the entry's mode once, at construction. Text and Command are
            // fixed here and are never swapped later.
            if (template == null)
            {
                this.Text = "New Template...";
                this.Command = new RelayCommand((param) => this.CreateNewTemplate());
            }
            else
            {
                // Subscribing before Text is set means a later rename of the template updates the
                // menu label.
                template.PropertyChanged += template_PropertyChanged;
                this.Text = template.DisplayName;
                this.Command = new RelayCommand((param) => this.SaveToTemplate());
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// This detaches the entry from its template and forgets it. Calling it again does nothing,
        /// because the template is then null.
        /// </summary>
        public void Reset()
        {
            if (this.template != null)
            {
                template.PropertyChanged -= template_PropertyChanged;
                this.template = null;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Only DisplayName changes are mirrored, and any other property change on the template is
        /// ignored.
        /// </summary>
        void template_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DisplayName")
            {
                this.Text = this.template.DisplayName;
            }
        }

        #endregion Event Handlers

        #region Properties
        public string Text
        {
            get
            {
                return text;
            }
            private set
            {
                // The equality check means that setting the same label again raises no change
                // notification.
                if (text != value)
                {
                    text = value;
                    OnPropertyChanged("Text");
                }
            }
        }

        public System.Windows.Input.ICommand Command { get; private set; }

        #endregion

        /// <summary>
        /// The new template is built from the tile layer and then passed to OnCreateTemplate. This
        /// item does not add it to the manager itself.
        /// </summary>
        private void CreateNewTemplate()
        {
           TileSetTemplate newTemplate = this.tileLayerManager.CreateTemplateFromTileLayer(this.tileLayer );
            OnCreateTemplate(newTemplate);
        }

        private void SaveToTemplate()
        {
            this.tileLayerManager.CopyTileLayerToTemplate(this.tileLayer, this.template);
        }
    }
}
