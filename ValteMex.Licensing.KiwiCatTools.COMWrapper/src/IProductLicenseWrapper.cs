using System;
using System.Runtime.InteropServices;

namespace ValteMex.Licensing.KiwiCatTools.COMWrapper
{
  /// <summary>
  /// IProductLicense wrapper
  /// </summary>
  [ComVisible(true)]
  [Guid("CCEDD5A2-B544-4BEC-ABC9-B083C741FD18")]
  public interface IProductLicenseWrapper
  {
    /// <summary>
    /// LicenseType
    /// </summary>
    LicenseTypeWrapper LicenseType { get; }

    /// <summary>
    /// ProductName
    /// </summary>
    string ProductName { get; }

    /// <summary>
    /// ProductVersion
    /// </summary>
    string ProductVersion { get; }

    /// <summary>
    /// DisplayName
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// ActivationKey
    /// </summary>
    string ActivationKey { get; }

    /// <summary>
    /// Expiration
    /// </summary>
    DateTime Expiration { get; }

    /// <summary>
    /// ExpirationDaysLeft
    /// </summary>
    int ExpirationDaysLeft { get; }

    /// <summary>
    /// Upgradable
    /// </summary>
    bool Upgradable { get; }

    /// <summary>
    /// MaintenanceExpiration
    /// </summary>
    DateTime MaintenanceExpiration { get; }

    /// <summary>
    /// GetFeature
    /// </summary>
    /// <param name="featureName"></param>
    /// <returns></returns>
    LicenseFeatureWrapper GetFeature(string featureName);

    /// <summary>
    /// Checkout Feature
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="instances"></param>
    /// <returns></returns>
    int CheckoutFeature(string featureName, int instances);

    /// <summary>
    /// Checkin feature
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="instances"></param>
    /// <returns></returns>
    int CheckinFeature(string featureName, int instances);

    /// <summary>
    /// GetFeatureHelper
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="avail"></param>
    /// <param name="maxVal"></param>
    /// <returns></returns>
    bool GetFeatureHelper(string featureName, out int avail, out int maxVal);
  }

  /// <summary>
  /// IProductLicense wrapper for Gen3
  /// </summary>
  [ComVisible(true)]
  [Guid("DD01BC45-E791-4892-A40C-709A44FEF6C9")]
  public interface IProductLicenseWrapperGen3 : IProductLicenseWrapper
  {
    /// <summary>
    /// LicenseVersion
    /// </summary>
    int LicenseVersion { get; }
  }
}
