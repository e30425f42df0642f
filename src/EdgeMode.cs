/*
 * Bit flags for the edges of a rectangle, where each corner value combines two edge bits.
 */
using System;

namespace Rendario.Applications.Perseus.ViewModels
{
    [Flags]
    public enum EdgeMode
    {
        None = 0,
        Top = 1,
        Right = 2,
        Left = 4,
        Bottom = 8,
        /// <summary>
        /// For example, TopRight is 1 | 2 = 3.
        /// </summary>
        TopRight = Top | Right,
        TopLeft = Top | Left,
        BottomRight = Bottom | Right,
        BottomLeft = Bottom | Left,
    }
}
