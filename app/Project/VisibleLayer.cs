/*
 * Base for layers placed on the stage. It stores centre, Z, stage and scan angles and size as
 * doubles, exposes them through the quantity types built by Units, and owns a channel list and a
 * transform history. Changes to either collection become property-change notifications, and a
 * history change also calls the OnTransformHistoryChanged hook for subclasses. WriteXml and
 * ReadXml store these values as Geometry, Channels and TransformHistory elements, after the base
 * class's own content.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A layer with a place on the stage: the centre (metres), the stage rotation it was taken at,
    /// its scan rotation, its size (metres), its channels and its alignment transforms.
    /// </summary>
    public abstract class VisibleLayer : LayerBase, IVisibleLayer
    {
        /// <summary>
        /// Centre and size are in metres, the two angles in degrees. Size stays 0 until SetSize or
        /// ReadXml sets it.
        /// </summary>
        private double centerX, centerY, centerZ, stageDegrees, scanDegrees, width, height;
        private readonly ObservableCollection<ChannelDefinition> channels = new ObservableCollection<ChannelDefinition>();
        /// <summary>
        /// Not readonly because ReadXml replaces it. A caller still holding the object from before
        /// a load keeps the old history.
        /// </summary>
        private TransformHistory transformHistory = new TransformHistory();

        protected VisibleLayer(LayerPermission permissions) : base(permissions)
        {
            transformHistory.Changed += TransformHistory_Changed;
            channels.CollectionChanged += (s, e) => OnPropertyChanged("ChannelDefinitions");
        }

        public Position StagePosition
        {
            // Builds a new Position on each read, so changing a component of the returned object
            // does not move the layer. It has to be assigned back.
            get { return Units.Position(centerX, centerY, centerZ, stageDegrees); }
            set
            {
                // Each component is optional: a null part keeps the current value, so a Position
                // with only X and Y moves the centre and leaves Z and R alone. StagePosition is
                // raised even when every part was null.
                if (value.X != null) centerX = Units.Meters(value.X);
                if (value.Y != null) centerY = Units.Meters(value.Y);
                if (value.Z != null) centerZ = Units.Meters(value.Z);
                if (value.R != null) stageDegrees = Units.Degrees(value.R);
                OnPropertyChanged("StagePosition");
            }
        }

        /// <summary>Centre X on the stage, metres.</summary>
        public double CenterX => centerX;

        /// <summary>Centre Y on the stage, metres.</summary>
        public double CenterY => centerY;

        /// <summary>Moves the centre (metres) without touching Z or the angles.</summary>
        public void SetCenter(double x, double y)
        {
            // Only StagePosition is raised. CenterX and CenterY have no notifications of their
            // own.
            centerX = x;
            centerY = y;
            OnPropertyChanged("StagePosition");
        }

        public Rendario.Types.Angle Angle
        {
            get { return Units.Degrees(stageDegrees); }
            // Angle and the R part of StagePosition share stageDegrees, but only Angle is raised
            // here. A null value gives 0 degrees through Units.Degrees.
            set { stageDegrees = Units.Degrees(value); OnPropertyChanged("Angle"); }
        }

        public Rendario.Types.Angle Rotation
        {
            get { return Units.Degrees(scanDegrees); }
            set { scanDegrees = Units.Degrees(value); OnPropertyChanged("Rotation"); }
        }

        /// <summary>Width on the stage, metres.</summary>
        public virtual double WidthMeters => width;

        /// <summary>Height on the stage, metres.</summary>
        public virtual double HeightMeters => height;

        /// <summary>Sets the size of a layer whose size is its own (not made from a tile grid).</summary>
        protected internal void SetSize(double widthMeters, double heightMeters)
        {
            width = widthMeters;
            height = heightMeters;
            OnPropertyChanged("WidthMeters");
            OnPropertyChanged("HeightMeters");
        }

        public TransformHistory TransformHistory => transformHistory;

        public IList<ChannelDefinition> ChannelDefinitions => channels;

        public FovRectangle GetVisibleBounds()
        {
            // Uses the virtual size properties, not the fields, so a subclass's overridden size is
            // what the bounds get.
            return Units.Bounds(centerX, centerY, WidthMeters, HeightMeters, stageDegrees, scanDegrees);
        }

        protected virtual void OnTransformHistoryChanged()
        {
        }

        private void TransformHistory_Changed(object sender, EventArgs e)
        {
            OnPropertyChanged("TransformHistory");
            OnTransformHistoryChanged();
        }

        protected internal override void WriteXml(XElement element)
        {
            base.WriteXml(element);
            // Writes the width and height fields, not the virtual properties, so a subclass that
            // computes its size stores only these fields.
            element.Add(new XElement("Geometry", Xml.Attr("X", centerX), Xml.Attr("Y", centerY), Xml.Attr("Z", centerZ),
                Xml.Attr("R", stageDegrees), Xml.Attr("ScanRotation", scanDegrees), Xml.Attr("Width", width), Xml.Attr("Height", height)));
            element.Add(new XElement("Channels", channels.Select(c => c.ToXml())));
            element.Add(transformHistory.ToXml());
        }

        protected internal override void ReadXml(XElement element)
        {
            base.ReadXml(element);
            var g = element.Element("Geometry");
            // Without a Geometry element the fields keep their current values. With one, each
            // missing attribute becomes 0.
            if (g != null)
            {
                centerX = Xml.Double(g, "X");
                centerY = Xml.Double(g, "Y");
                centerZ = Xml.Double(g, "Z");
                stageDegrees = Xml.Double(g, "R");
                scanDegrees = Xml.Double(g, "ScanRotation");
                width = Xml.Double(g, "Width");
                height = Xml.Double(g, "Height");
            }
            // The list is cleared even when no Channels element exists, so such a layer reads back
            // with no channels.
            channels.Clear();
            foreach (var c in element.Element("Channels")?.Elements("Channel") ?? Enumerable.Empty<XElement>())
                channels.Add(ChannelDefinition.FromXml(c));
            // Moves the handler from the old history to the loaded one. Without the removal the
            // discarded history would still notify this layer; without the addition, edits to the
            // new one would go unreported. The swap itself raises no TransformHistory change, and
            // a missing element gives an empty history.
            transformHistory.Changed -= TransformHistory_Changed;
            transformHistory = TransformHistory.FromXml(element.Element("TransformHistory"));
            transformHistory.Changed += TransformHistory_Changed;
        }
    }
}
