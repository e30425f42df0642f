using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Common;
using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Common;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// Provides logic required to support the viewing of a project.
    /// </summary>
    public class ViewerControlViewModel : ViewerControlViewModelBase
    {
        #region Fields

        ICommand deleteCommand;
        /// <summary>
        /// Assigned from outside; it stays null until set.
        /// </summary>
        IList<ILayer> layerIgnoreList;
        /// <summary>
        /// Starts empty rather than null, so the first read needs no null check.
        /// </summary>
        IList<IVisibleLayer> hitLayers = new List<IVisibleLayer>();
        IVisibleLayer hitTopLayer;

        #endregion

        #region Static

        /// <summary>
        /// Creates a new instance of the ViewerControlViewModel.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="mainViewModel"></param>
        /// <returns></returns>
        public static ViewerControlViewModel Create(IPerseusApplication application, MainWindowViewModel mainViewModel)
        {
            return new ViewerControlViewModel(application, mainViewModel);
        }

        #endregion Static

        #region Constructor  

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="mainViewModel"></param>
        public ViewerControlViewModel(IPerseusApplication application, MainWindowViewModel mainViewModel)
            : base(application, mainViewModel)
        {          
            // The base constructor runs first, so PerseusApplication must already be usable when
            // this call reads the project.
            UpdateData();
        }

        #endregion Constructor

        #region Public Commands

        /// <summary>
        /// Delete the current layer
        /// </summary>
        public ICommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                {
                    deleteCommand = new RelayCommand(param => Delete());
                }
                return deleteCommand;
            }
        }
        void Delete()
        {
            if (CurrentLayer != null)
            {
                // Only tile layers are checked against the view; other layer types are removed
                // without re-centring.
                if (CurrentTileLayer != null)
                {
                    // If the current tile layer lies outside the field of view,
                    // center on the current layer.
                    if (!ActualFieldOfView.IntersectsWith(CurrentTileLayer.GetVisibleBounds()))
                    {
                        CenterOnCurrentLayer();
                    }
                }

                // Removal acts on the layer panel's selection, which may not be only the current
                // layer.
                Root.LayerControlViewModel.RemoveSelectedLayers();
            }
        }       

        #endregion Public Commands

        protected override void UpdateData()
        {
            IList<ILayer> layerTreeData = new List<ILayer>();

            if (PerseusApplication.ProjectManager.CurrentProject != null)
            {
                foreach (var layerGroup in PerseusApplication.ProjectManager.CurrentProject.LayerGroups)
                {
                    layerTreeData.Add(layerGroup);
                }
            }
            DataProject = PerseusApplication.ProjectManager.CurrentProject;
            Data = layerTreeData;
        }

        public IList<ILayer> LayerIgnoreList
        {
            get { return layerIgnoreList; }
            set
            {
                if (layerIgnoreList != value)
                {
                    layerIgnoreList = value;
                    OnPropertyChanged("LayerIgnoreList");
                }
            }
        }

        public IList<IVisibleLayer> HitLayers
        {
            get { return hitLayers; }
            set
            {
                hitLayers = value;
                // ToolTipViewModel must be assigned before hits arrive, or this line throws.
                ToolTipViewModel.HitLayers = hitLayers;

                if (hitLayers != null && hitLayers.Count > 0)
                {
                    // Index 0 is treated as the topmost hit layer.
                    HitTopLayer = hitLayers[0];
                }
                else
                {
                    HitTopLayer = null;
                }

                OnPropertyChanged("HitLayers");
            }
        }

        public IVisibleLayer HitTopLayer
        {
            get { return hitTopLayer; }
            set
            {
                if (hitTopLayer != value)
                {
                    hitTopLayer = value;
                    OnPropertyChanged("HitTopLayer");
                }
            }
        }

        public ToolTipViewModel ToolTipViewModel { get; set; }
    }
}
