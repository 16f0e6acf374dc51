using System;

namespace ValteMex.Licensing.Framework.Interfaces
{
    /// <summary>
    /// The license store of the third license generation: licenses are kept per application and
    /// license version, and told apart by their family id.
    /// </summary>
    public interface ILicenseManagerGen3
    {
        void StoreLicense(string appName, int licenseVersion, LicenseType type, byte[] licenseBytes);

        bool RemoveLicense(string appName, int licenseVersion, uint licenseFamilyId);

        IProductLicense GetLicense(string productName, string productVersion, bool interactive, DateTime productRtmDate);

        IProductLicense GetLicense(string productName, Version productVersion, string productVersionSpecification, int licenseVersion, DateTime productRtmDate, bool interactive, bool forceOnlineCheck);
    }
}
