using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.HolderManager
{
    /// <summary>A kind of sample holder: its size, sample areas and fiducial marks. Instances come from <see cref="HolderManager"/> and are shared, so they compare by reference.</summary>
    public class HolderDefinition
    {
        private static readonly HolderDefinition Empty = new HolderDefinition { Guid = Guid.Empty, Name = "None" };

        public HolderDefinition()
        {
            SampleAreaDefinitons = new List<SampleAreaDefinition>();
            FiducialDefinitions = new List<FiducialDefinition>();
        }

        public Guid Guid { get; set; }

        public string Name { get; set; }

        public string Manufacturer { get; set; }

        public string MfrPartNumber { get; set; }

        public string VersionNumber { get; set; }

        /// <summary>Outline width, metres.</summary>
        public double Width { get; set; }

        /// <summary>Outline height, metres.</summary>
        public double Height { get; set; }

        public IList<SampleAreaDefinition> SampleAreaDefinitons { get; }

        public IList<FiducialDefinition> FiducialDefinitions { get; }

        public bool HasFiducials => FiducialDefinitions.Count > 0;

        /// <summary>This is the "no holder" definition.</summary>
        public bool IsEmpty => Guid == Guid.Empty;

        /// <summary>The one "no holder" definition.</summary>
        public static HolderDefinition GetEmptyHolderDefinition() => Empty;

        public override string ToString() => Name;
    }
}
