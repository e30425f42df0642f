// Stands in for the display client's layer manager contract (Rendario.Imaging.DisplayClient).
using System;
using System.Collections.Generic;

namespace Rendario.Imaging.DisplayClient
{
    using RawImage = global::Rendario.RawImage;

    /// <summary>The layers a display shows, each an image placed at a pixel offset, drawn in the order added.</summary>
    public interface ILayerMgrInternal
    {
        IEnumerable<Guid> LayerIds { get; }

        /// <summary>Adds the layer, or replaces its image and place if it exists.</summary>
        void SetLayer(Guid id, RawImage image, int x, int y);

        void RemoveLayer(Guid id);

        /// <summary>Composes the layers onto a black Bgra32 canvas of the given size.</summary>
        RawImage Render(int width, int height);
    }
}
