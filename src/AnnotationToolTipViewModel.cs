using System;

using Rendario.Applications.Perseus.Project;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// Presents an annotation layer's name, notes and stage position for a hover tooltip.
    /// </summary>
    public class AnnotationToolTipViewModel : ViewModelBase
    {
        private readonly AnnotationLayer layer;
        
        /// <summary>
        ///    Create a new instance of the <see cref="AnnotationToolTipViewModel"/>.
        /// </summary>
        /// <param name="layer">
        /// An <see cref="AnnotationLayer"/> that is the model associated with this
        /// view model.
        /// </param>
        public AnnotationToolTipViewModel(AnnotationLayer layer)
        {
            this.layer = layer;
        }
        
        /// <summary>
        /// Obtain the annotation text for the tooltip header.
        /// </summary>
        public string Header
        {
            get
            {
                return layer.DisplayName;
            }
        }

        /// <summary>
        /// Obtain the text found in the Notes portion of the annotation
        /// .
        /// </summary>
        public string Notes
        {
            get
            {
                // An empty note is returned as null so a view can treat missing and empty notes
                // alike.
                if (String.IsNullOrEmpty(layer.Notes))
                {
                    return null;
                }
                return layer.Notes;
            }
        }

        /// <summary>
        /// Obtain the X component of the annotation's stage position.
        /// </summary>
        public Length StageX
        {
            get
            {
                // The stage coordinate is converted to a double and presented as
                // a length in meters.
                return new Length((double)layer.StagePosition.X, LinearUnit.Meters);
            }
        }
        
        /// <summary>
        /// Obtain the Y component of the annotation's stage position.
        /// </summary>
        public Length StageY
        {
            get
            {
                return new Length((double)layer.StagePosition.Y, LinearUnit.Meters);
            }
        }
    }

}
