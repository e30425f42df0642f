using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.SAL;
using Rendario.Types;
using QAngle = Rendario.Common.Quantities.Angle;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// The project's holder: its outline on the stage, its fiducials, and this machine's holder
    /// calibration (where the fiducials were found when the holder was initialized) and local
    /// offset (where the holder sits on this machine's stage). Calibration and offset are saved
    /// machine-wide, per holder type, under the application data folder.
    /// </summary>
    public class HolderLayer : LayerGroup
    {
        private readonly List<FiducialInfo> fiducials = new List<FiducialInfo>();
        private bool aligned;

        public HolderLayer() : base(LayerPermission.Align | LayerPermission.Alignable)
        {
            HolderDefinition = HolderDefinition.GetEmptyHolderDefinition();
        }

        public HolderLayer(HolderDefinition definition) : this()
        {
            Layers.Add(new HolderOutlineLayer());
            Layers.Add(new HolderFiducialLayer());
            Attach(definition);
            LoadLocalOffset();
            if (Calibrated)
                LoadLocalCalibration();
        }

        public event EventHandler LocalOffsetChanged;

        public event EventHandler<EventArgs> CalibratedChanged;

        public HolderDefinition HolderDefinition { get; private set; }

        public HolderOutlineLayer HolderOutline => Layers.OfType<HolderOutlineLayer>().FirstOrDefault();

        public IList<FiducialInfo> Fiducials => fiducials;

        public IEnumerable<FiducialInfo> AcquiredFiducials => fiducials.Where(f => f.Acquired);

        public int FiducialAcquiredNumber => fiducials.Count(f => f.Acquired);

        public bool AllFiducialsAcquired => fiducials.Count > 0 && fiducials.All(f => f.Acquired);

        public bool HasFiducials => HolderDefinition.HasFiducials;

        /// <summary>Every fiducial has a calibrated location on this machine.</summary>
        public bool FiducialInitialized => fiducials.Count > 0 && fiducials.All(f => f.Initialized);

        /// <summary>The project's layers have been aligned to the holder.</summary>
        public bool Aligned
        {
            get { return aligned; }
            set { if (aligned != value) { aligned = value; OnPropertyChanged("Aligned"); } }
        }

        /// <summary>A calibration of this holder type is saved on this machine.</summary>
        public bool Calibrated => File.Exists(MachineFile("calibration"));

        /// <summary>The holder is initialized but its calibration differs from the saved one.</summary>
        public bool CalibrationSaveRequired => FiducialInitialized && !SameAsSaved();

        public bool LocalOffsetAvailable => File.Exists(MachineFile("offset"));

        /// <summary>Holder coordinates (metres from the holder centre) to stage metres at stage rotation 0.</summary>
        public Point HolderToStage(double holderX, double holderY)
        {
            var outline = HolderOutline;
            return new Point((outline?.CenterX ?? 0) + holderX, (outline?.CenterY ?? 0) + holderY);
        }

        /// <summary>The stage position of a holder point at stage rotation <paramref name="stageAngle"/>.</summary>
        public Position HolderToStageCurrent(PointLength holderPoint, QAngle stageAngle)
        {
            double degrees = Units.Degrees(stageAngle);
            Point p = FiducialInfo.Rotate(HolderToStage(Units.Meters(holderPoint.X), Units.Meters(holderPoint.Y)), degrees);
            var position = Units.Position(p.X, p.Y, 0, degrees);
            position.Z = null;
            return position;
        }

        public Point[] HolderToStageCurrent(Point[] holderPoints, QAngle stageAngle)
        {
            double degrees = Units.Degrees(stageAngle);
            return holderPoints.Select(p => FiducialInfo.Rotate(HolderToStage(p.X, p.Y), degrees)).ToArray();
        }

        public bool GetAlignmentSupported(out string reason)
        {
            reason = null;
            if (!HasFiducials)
                reason = "The holder '" + HolderDefinition.Name + "' has no fiducials.";
            else if (fiducials.Count < 2)
                reason = "The holder '" + HolderDefinition.Name + "' needs at least two fiducials for an alignment.";
            return reason == null;
        }

        /// <summary>Calibrates the holder on this machine: every found fiducial's location becomes its expected location.</summary>
        public void Initialize()
        {
            foreach (var f in fiducials)
                f.InitializeFromFound();
            OnPropertyChanged("FiducialInitialized");
        }

        public void SaveLocalCalibration()
        {
            var root = new XElement("Calibration");
            foreach (var f in fiducials)
            {
                var e = new XElement("Fiducial", new XAttribute("Name", f.Name ?? string.Empty));
                FiducialInfo.Put(e, "Location", f.CalibratedLocation);
                string image = f.InitialImage?.GetFullImagePath(null);
                if (image != null && File.Exists(image))
                {
                    // The calibration keeps its own copy of the picture, as the project may go.
                    string copy = Path.Combine(Path.GetDirectoryName(MachineFile("calibration")),
                        HolderDefinition.Guid.ToString("N") + "." + FileNameHelper.MakeValid(f.Name) + ".initial" + Path.GetExtension(image));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    if (!string.Equals(Path.GetFullPath(image), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase))
                        File.Copy(image, copy, true);
                    e.Add(new XElement("Image", new XAttribute("File", copy), Xml.Attr("Hfw", f.InitialImage.FieldWidthMeters)));
                }
                root.Add(e);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(MachineFile("calibration")));
            root.Save(MachineFile("calibration"));
            CalibratedChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Takes this machine's saved calibration; without one the fiducials have no calibrated location.</summary>
        public void LoadLocalCalibration()
        {
            if (!Calibrated)
            {
                foreach (var f in fiducials)
                    f.CalibratedLocation = null;
                OnPropertyChanged("FiducialInitialized");
                return;
            }
            var root = XDocument.Load(MachineFile("calibration")).Root;
            foreach (var e in root.Elements("Fiducial"))
            {
                var f = fiducials.FirstOrDefault(x => x.Name == Xml.String(e, "Name"));
                if (f == null)
                    continue;
                f.CalibratedLocation = FiducialInfo.Get(e, "Location");
                var image = e.Element("Image");
                if (image != null)
                    f.InitialImage = new FiducialImage(Xml.String(image, "File"), Xml.Double(image, "Hfw"));
            }
            OnPropertyChanged("FiducialInitialized");
        }

        public void DeleteLocalCalibration()
        {
            if (File.Exists(MachineFile("calibration")))
                File.Delete(MachineFile("calibration"));
            foreach (var f in fiducials)
                f.CalibratedLocation = null;
            CalibratedChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged("FiducialInitialized");
        }

        /// <summary>Saves where the holder's centre sits on this machine's stage (its outline's centre after the outline's alignment).</summary>
        public void SaveLocalOffset()
        {
            var outline = HolderOutline;
            Point center = outline == null ? new Point() : outline.TransformHistory.Aggregate().Transform(new Point(outline.CenterX, outline.CenterY));
            Directory.CreateDirectory(Path.GetDirectoryName(MachineFile("offset")));
            new XElement("Offset", Xml.Attr("X", center.X), Xml.Attr("Y", center.Y)).Save(MachineFile("offset"));
            LocalOffsetChanged?.Invoke(this, EventArgs.Empty);
        }

        public void DeleteLocalOffset()
        {
            if (File.Exists(MachineFile("offset")))
                File.Delete(MachineFile("offset"));
            HolderOutline?.SetCenter(0, 0);
            LocalOffsetChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Deletes the fiducial pictures in the project's Fiducials folder that no fiducial refers to any more.</summary>
        public void CleanUp(string projectDir)
        {
            string folder = Path.Combine(projectDir ?? string.Empty, "Fiducials");
            if (!Directory.Exists(folder))
                return;
            var kept = new HashSet<string>(fiducials.SelectMany(f => new[] { f.TargetImage, f.InitialImage })
                .Where(i => i != null).Select(i => Path.GetFullPath(i.GetFullImagePath(projectDir))), StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(folder))
            {
                if (!kept.Contains(Path.GetFullPath(file)))
                    File.Delete(file);
            }
        }

        /// <summary>Binds the layer to its holder type (used when a project is read back).</summary>
        internal void Attach(HolderDefinition definition)
        {
            HolderDefinition = definition;
            DisplayName = definition.Name;
            var saved = fiducials.ToDictionary(f => f.Name ?? string.Empty, f => f.ToXml());
            fiducials.Clear();
            foreach (var d in definition.FiducialDefinitions)
            {
                var f = new FiducialInfo(this, d);
                if (saved.TryGetValue(d.Name ?? string.Empty, out var e))
                    f.ReadXml(e);
                fiducials.Add(f);
            }
            if (HolderOutline != null && HolderOutline.WidthMeters == 0)
            {
                HolderOutline.SetSize(definition.Width, definition.Height);
            }
            if (Calibrated)
                LoadLocalCalibration();
        }

        private void LoadLocalOffset()
        {
            if (!LocalOffsetAvailable)
                return;
            var e = XElement.Load(MachineFile("offset"));
            HolderOutline?.SetCenter(Xml.Double(e, "X"), Xml.Double(e, "Y"));
        }

        private bool SameAsSaved()
        {
            if (!Calibrated)
                return false;
            var root = XDocument.Load(MachineFile("calibration")).Root;
            return fiducials.All(f => Equals(FiducialInfo.Get(root.Elements("Fiducial").FirstOrDefault(e => Xml.String(e, "Name") == f.Name) ?? new XElement("x"), "Location"), f.CalibratedLocation));
        }

        private string MachineFile(string kind)
        {
            return Path.Combine(App.PerseusConfigurationManager.AppDataFolder, "Holders", HolderDefinition.Guid.ToString("N") + "." + kind + ".xml");
        }

        protected internal override void WriteXml(XElement element)
        {
            base.WriteXml(element);
            element.SetAttributeValue("Aligned", aligned);
            element.Add(new XElement("Fiducials", fiducials.Select(f => f.ToXml())));
        }

        protected internal override void ReadXml(XElement element)
        {
            base.ReadXml(element);
            aligned = Xml.Bool(element, "Aligned", false);
            // Kept until Attach binds them to the holder definition's fiducials.
            fiducials.Clear();
            foreach (var e in element.Element("Fiducials")?.Elements("Fiducial") ?? Enumerable.Empty<XElement>())
            {
                var f = new FiducialInfo(this, new FiducialDefinition { Name = Xml.String(e, "Name") });
                f.ReadXml(e);
                fiducials.Add(f);
            }
        }
    }
}
