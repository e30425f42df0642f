// Stands in for the renderer / display client: composes layer images in memory instead of on a graphics card.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Imaging.DisplayClient
{
    using RawImage = global::Rendario.RawImage;

    public class DisplayLayerManager : ILayerMgrInternal
    {
        private readonly List<(Guid Id, RawImage Image, int X, int Y)> layers = new List<(Guid, RawImage, int, int)>();

        public IEnumerable<Guid> LayerIds
        {
            get { lock (layers) return layers.Select(l => l.Id).ToList(); }
        }

        public void SetLayer(Guid id, RawImage image, int x, int y)
        {
            lock (layers)
            {
                int index = layers.FindIndex(l => l.Id == id);
                if (index >= 0)
                    layers[index] = (id, image, x, y);
                else
                    layers.Add((id, image, x, y));
            }
        }

        public void RemoveLayer(Guid id)
        {
            lock (layers)
                layers.RemoveAll(l => l.Id == id);
        }

        /// <summary>Gray layers are drawn opaque; Bgra32/ARGB32 layers are blended by their alpha.</summary>
        public RawImage Render(int width, int height)
        {
            var canvas = new RawImage(width, height, RawImage.Encoding.Bgra32, 8, RawImage.Access.ReadWrite);
            byte[] c = canvas.Data;
            for (int i = 3; i < c.Length; i += 4)
                c[i] = 255;
            lock (layers)
            {
                foreach (var layer in layers)
                {
                    var image = layer.Image;
                    bool alpha = image.BytesPerPixel == 4;
                    for (int y = 0; y < image.Descriptor.Height; y++)
                    {
                        int cy = layer.Y + y;
                        if (cy < 0 || cy >= height)
                            continue;
                        for (int x = 0; x < image.Descriptor.Width; x++)
                        {
                            int cx = layer.X + x;
                            if (cx < 0 || cx >= width)
                                continue;
                            int o = cy * canvas.Stride + cx * 4;
                            if (!image.IsColor)
                            {
                                c[o] = c[o + 1] = c[o + 2] = (byte)(image.GetIntensity(x, y) * 255 / image.MaxSampleValue);
                                continue;
                            }
                            int s = y * image.Stride + x * image.BytesPerPixel;
                            int a = alpha ? image.Data[s + 3] : 255;
                            for (int k = 0; k < 3; k++)
                                c[o + k] = (byte)((image.Data[s + k] * a + c[o + k] * (255 - a)) / 255);
                        }
                    }
                }
            }
            return canvas;
        }
    }
}
