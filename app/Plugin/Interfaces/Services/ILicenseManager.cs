using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>The licence the program runs under: which options it enables and its trial state.</summary>
    public interface ILicenseManager
    {
        bool IsValid { get; }
        bool IsTrialLicense { get; }
        bool IsExpired { get; }
        DateTime ExpiryDate { get; }
        bool CanCreateProjects { get; }

        /// <summary>The names of the options the licence enables.</summary>
        IEnumerable<string> CurrentLicensingOptions { get; }

        bool IsLicensed(LicensingOption option);

        /// <summary>Activates a trial licence; throws when that is not possible.</summary>
        void StartTrialLicense();
    }
}
