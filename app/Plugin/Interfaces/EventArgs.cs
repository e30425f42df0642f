using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>Event data carrying one value.</summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }

    public class StagePositionChangedEventArgs : EventArgs
    {
        public StagePositionChangedEventArgs(Position newPosition)
        {
            NewPosition = newPosition;
        }

        public Position NewPosition { get; }
    }

    public class HfwChangedEventArgs : EventArgs
    {
        public HfwChangedEventArgs(Length hfw)
        {
            Hfw = hfw;
        }

        /// <summary>The new horizontal field width.</summary>
        public Length Hfw { get; }
    }

    /// <summary>The outline colour a tile layer manager draws for a layer has changed.</summary>
    public class OutlineEventArgs : EventArgs
    {
        public OutlineEventArgs(Guid layerGuid)
        {
            LayerGuid = layerGuid;
        }

        public Guid LayerGuid { get; }
    }

    /// <summary>
    /// A camera frame: <see cref="Buffer"/> holds <see cref="PixelSize"/>.Height rows of
    /// <see cref="Stride"/> bytes, 8 or 16 bits per pixel (<see cref="PixelDepth"/>), values up to
    /// <see cref="PixelRangeMax"/>. The buffer is valid only while the event is being raised.
    /// </summary>
    public class NewFrameAvailableEventArgs : EventArgs
    {
        public NewFrameAvailableEventArgs(IntPtr buffer, int stride, System.Drawing.Size pixelSize, int pixelDepth, int pixelRangeMax)
        {
            Buffer = buffer;
            Stride = stride;
            PixelSize = pixelSize;
            PixelDepth = pixelDepth;
            PixelRangeMax = pixelRangeMax;
        }

        public IntPtr Buffer { get; }

        public int Stride { get; }

        public System.Drawing.Size PixelSize { get; }

        public int PixelDepth { get; }

        public int PixelRangeMax { get; }
    }
}
