using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// The licence manager the program registers. No licence is installed here and none can be
    /// made: no option is enabled, no trial is running, no project may be created, and a trial
    /// cannot be activated.
    /// </summary>
    public class LicenseManager : ILicenseManager
    {
        public bool IsValid => false;
        public bool IsTrialLicense => false;
        public bool IsExpired => false;
        public DateTime ExpiryDate => DateTime.MinValue;
        public bool CanCreateProjects => false;
        public IEnumerable<string> CurrentLicensingOptions => new string[0];

        public bool IsLicensed(LicensingOption option) => false;

        public void StartTrialLicense()
        {
            throw new InvalidOperationException("No trial licence can be activated: no licence is available for this installation.");
        }
    }
}
