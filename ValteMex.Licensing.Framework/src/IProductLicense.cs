/*
 * Describes a product license and lets callers reserve and return instances of its named features;
 * ProductLicense implements it.
 */
using System;

namespace ValteMex.Licensing.Framework
{
    /// <summary>
    /// A license of one product and license version.
    /// </summary>
    public interface IProductLicense
    {
        LicenseType LicenseType { get; }

        string ProductName { get; }

        int LicenseVersion { get; }

        string DisplayName { get; }

        string ActivationKey { get; }

        DateTime Expiration { get; }

        int ExpirationDaysLeft { get; }

        bool Upgradable { get; }

        DateTime MaintenanceExpiration { get; }

        LicenseFeature GetFeature(string featureName);

        /// <summary>
        /// In ProductLicense this returns how many instances were taken, which can be fewer than
        /// asked when too few remain.
        /// </summary>
        ulong CheckoutFeature(string featureName, ulong instances);

        ulong CheckinFeature(string featureName, ulong instances);
    }
}
