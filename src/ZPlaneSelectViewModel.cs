/*
 * Tracks one selected z plane and a lower-to-upper plane range for a tile layer, using 1-based
 * indices from 1 to numPlanes. Each index setter clamps its value, raises a notification, then
 * fetches plane info from the layer at index minus one. From that info it derives a depth and a
 * label, where the label is the plane's own label or else the depth as text. The lower and upper
 * setters also clamp against each other so that lower never exceeds upper. The constructors
 * therefore set the upper index before the lower one.
 */
using System;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Common.ViewModels;

using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class ZPlaneSelectViewModel : ViewModelBase
    {
        private Length zPlaneMin;
        private Length zPlaneMax;
        private Length zPlane;
        private Length zPlaneStep;
        /// <summary>
        /// Indices are 1-based: zIndexMin is always 1 and zIndexMax is the plane count.
        /// </summary>
        private int zIndexMin;
        private int zIndexMax;
        private int zIndex;

        private bool useAllPlanes;
        private TileLayer layer;

        /// <summary>
        /// Set to true if the "UseAllPlanes" checkbox should be visable.
        /// </summary>
        private bool useAllPlanesIsVisible;

        private String planeLabel;

        /// <summary>
        /// The zIndex field is assigned directly here, so ZPlane and PlaneLabel stay null and
        /// ZPlaneVisible stays false until ZIndex is set through its property.
        /// </summary>
        public ZPlaneSelectViewModel(TileLayer layer, int numPlanes)
        {
            this.layer = layer;
            this.zIndexMin = 1;
            this.zIndexMax = numPlanes;
            this.zIndex = zIndexMin;
            this.zPlaneStep = null;
            this.zPlaneMin = null;
            this.zPlaneMax = null;
            this.zPlane = null;
            this.useAllPlanes = false;

            // Upper must come first. With 5 planes, upper goes from 0 to 5 and looks up plane 4,
            // then lower goes from 0 to 1 and is not above 5. Setting lower first would clamp 1
            // down to the still-zero upper bound.
            this.ZUpperIndex = numPlanes;
            this.ZLowerIndex = zIndexMin;
        }

        public ZPlaneSelectViewModel(TileLayer layer, int numPlanes, Length planeMin, Length planeStep)
        {
            this.layer = layer;
            this.zIndexMin = 1;
            this.zIndexMax = numPlanes;
            this.zPlaneStep = planeStep;
            this.zPlaneMin = planeMin;
            // ZPlaneMax is planeMin plus planeStep times numPlanes. For example, min 10, step 2
            // and 5 planes give 20. A null step leaves ZPlaneMax null.
            if (planeStep != null)
                this.zPlaneMax = planeMin + (planeStep * (double)numPlanes);
            else
                this.zPlaneMax = null;
            // Going through the property, from 0 to 1, runs the lookup, so ZPlane and PlaneLabel
            // come from the layer's plane 0 rather than from planeMin.
            this.ZIndex = zIndexMin;
            this.useAllPlanes = false;

            this.ZUpperIndex = numPlanes;
            this.ZLowerIndex = zIndexMin;
        }

        public bool UseAllPlanesIsVisible
        {
            get { return useAllPlanesIsVisible; }
            set
            {
                if (useAllPlanesIsVisible != value)
                {
                    useAllPlanesIsVisible = value;
                    OnPropertyChanged("UseAllPlanesIsVisible");
                }
            }
        }

        public bool UseAllPlanes
        {
            get { return useAllPlanes; }
            set
            {
                if (useAllPlanes != value)
                {
                    useAllPlanes = value;
                    OnPropertyChanged("UseAllPlanes");
                }
            }
        }

        public int ZIndexMin
        {
            get { return zIndexMin; }
        }

        public int ZIndexMax
        {
            get { return zIndexMax; }
        }

        /// <summary>
        /// The equality test uses the raw value before clamping. With a range of 1 to 5, setting 0
        /// yields 1 and setting 9 yields 5, and setting 9 again while at 5 repeats the lookup and
        /// the notifications.
        /// </summary>
        public int ZIndex
        {
            get { return zIndex; }
            set
            {
                if (zIndex != value)
                {
                    zIndex = value;
                    if (zIndex < zIndexMin)
                        zIndex = zIndexMin;
                    else if (zIndex > zIndexMax)
                        zIndex = zIndexMax;
                    OnPropertyChanged("ZIndex");
                    // GetPlaneInfo takes a 0-based index, hence the minus one.
                    var info = layer.GetPlaneInfo(zIndex - 1);
                    ZPlane = info.Depth.ToRendarioType();
                    PlaneLabel = this.GetPlaneLabel(info);
                }
            }
        }

        public Length ZPlaneMin
        {
            get { return zPlaneMin; }
        }

        public Length ZPlaneMax
        {
            get { return zPlaneMax; }
        }


        /// <summary>
        /// ZPlaneVisible is derived from ZPlane, so a change here also raises a notification for
        /// it.
        /// </summary>
        public Length ZPlane
        {
            get { return zPlane; }
            private set
            {
                if (zPlane != value)
                {
                    zPlane = value;
                    OnPropertyChanged("ZPlane");
                    OnPropertyChanged("ZPlaneVisible");
                }
            }
        }

        public String PlaneLabel
        {
            get { return planeLabel; }
            set
            {
                if (planeLabel != value)
                {
                    planeLabel = value;
                    OnPropertyChanged("PlaneLabel");
                }
            }
        }


        private int zLowerIndex;
        private int zUpperIndex;
        private Length zLowerPlane;
        private String lowerPlaneLabel;
        private Length zUpperPlane;
        private String upperPlaneLabel;

        /// <summary>
        /// The checks run in order: below the minimum, above the maximum, then above the upper
        /// index. For example, with upper at 3, setting 4 yields 3, and setting 7 with a maximum of
        /// 5 yields 5 even if upper is 3.
        /// </summary>
        public int ZLowerIndex
        {
            get { return zLowerIndex; }
            set
            {
                if (zLowerIndex != value)
                {
                    zLowerIndex = value;
                    if (zLowerIndex < zIndexMin)
                        zLowerIndex = zIndexMin;
                    else if (zLowerIndex > zIndexMax)
                        zLowerIndex = zIndexMax;
                    else if (zLowerIndex > zUpperIndex)
                        zLowerIndex = zUpperIndex;
                    OnPropertyChanged("ZLowerIndex");
                    var info = layer.GetPlaneInfo(zLowerIndex - 1);
                    ZLowerPlane = info.Depth.ToRendarioType();
                    LowerPlaneLabel = this.GetPlaneLabel(info);
                }
            }
        }

        /// <summary>
        /// This mirrors ZLowerIndex. After the bounds checks the value is raised to the lower
        /// index, so with lower at 4, setting 2 yields 4.
        /// </summary>
        public int ZUpperIndex
        {
            get { return zUpperIndex; }
            set
            {
                if (zUpperIndex != value)
                {
                    zUpperIndex = value;
                    if (zUpperIndex < zIndexMin)
                        zUpperIndex = zIndexMin;
                    else if (zUpperIndex > zIndexMax)
                        zUpperIndex = zIndexMax;
                    else if (zUpperIndex < zLowerIndex)
                        zUpperIndex = zLowerIndex;
                    OnPropertyChanged("ZUpperIndex");
                    var info = layer.GetPlaneInfo(zUpperIndex - 1);
                    ZUpperPlane = info.Depth.ToRendarioType();
                    UpperPlaneLabel = this.GetPlaneLabel(info);
                }
            }
        }

        public Length ZLowerPlane
        {
            get { return zLowerPlane; }
            private set
            {
                if (zLowerPlane != value)
                {
                    zLowerPlane = value;
                    OnPropertyChanged("ZLowerPlane");
                }
            }
        }

        public String LowerPlaneLabel
        {
            get { return lowerPlaneLabel; }
            set
            {
                if (lowerPlaneLabel != value)
                {
                    lowerPlaneLabel = value;
                    OnPropertyChanged("LowerPlaneLabel");
                }
            }
        }

        public Length ZUpperPlane
        {
            get { return zUpperPlane; }
            private set
            {
                if (zUpperPlane != value)
                {
                    zUpperPlane = value;
                    OnPropertyChanged("ZUpperPlane");
                }
            }
        }

        public String UpperPlaneLabel
        {
            get { return upperPlaneLabel; }
            set
            {
                if (upperPlaneLabel != value)
                {
                    upperPlaneLabel = value;
                    OnPropertyChanged("UpperPlaneLabel");
                }
            }
        }


        /// <summary>
        /// True once a plane has been looked up through ZIndex, and false after the count-only
        /// constructor until then.
        /// </summary>
        public bool ZPlaneVisible
        {
            get { return ZPlane != null; }
        }

        /// <summary>
        /// A non-empty plane label wins. Otherwise the depth is converted the same way the index
        /// setters do it and formatted with the "0.####" pattern, so the label text matches the
        /// depth shown.
        /// </summary>
        private String GetPlaneLabel(IPlaneInfo planeInfo)
        {
            if (!String.IsNullOrEmpty(planeInfo.Label))
                return planeInfo.Label;
            return planeInfo.Depth.ToRendarioType().ToString("0.####");
        }

    }
}
