/*
 * Permission bits for a layer or group, stored in a long so values combine with | and test with
 * HasFlag; each named member below is one distinct bit.
 */
using System;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>What may be done with a layer (or a group). Layers are checked with HasFlag.</summary>
    [Flags]
    public enum LayerPermission : long
    {
        /// <summary>
        /// HasFlag(None) is true for every value, so test for no permission with == None.
        /// </summary>
        None = 0,
        Selection = 1L << 0,
        Editable = 1L << 1,
        Write = 1L << 2,
        EditLayerName = 1L << 3,
        Move = 1L << 4,
        Moveable = 1L << 5,
        Remove = 1L << 6,
        Copy = 1L << 7,
        Copyable = 1L << 8,
        CopyData = 1L << 9,
        ExportData = 1L << 10,
        CanExport = 1L << 11,
        Align = 1L << 12,
        Alignable = 1L << 13,
        SetAlignmentFromMainView = 1L << 14,
        StitchTarget = 1L << 15,
        AddTileLayer = 1L << 16,
        IsTileLayerCreationAllowed = 1L << 17,
        CreateLayer = 1L << 18,
        SplitChannels = 1L << 19,
        CanAnnotate = 1L << 20,
        Parent = 1L << 21,
        /// <summary>
        /// (1L &lt;&lt; 22) - 1 = 4194303 sets bits 0 to 21, exactly the 22 single-bit members
        /// above.
        /// </summary>
        All = (1L << 22) - 1
    }
}
