namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// A field of view on the stage: a rectangle given by its centre and size in stage meters
    /// (Y grows upwards), seen at the stage rotation <see cref="Angle"/>.
    /// </summary>
    public interface IFovRectangle
    {
        Length X { get; }
        Length Y { get; }
        Length Width { get; }
        Length Height { get; }
        Angle Angle { get; }

        /// <summary>Grows the rectangle about its centre by <paramref name="width"/> and <paramref name="height"/>.</summary>
        void Inflate(Length width, Length height);
    }
}
