using System;
using System.Globalization;
using System.Runtime.InteropServices;
using ValteMex.Licensing.Framework;

namespace ValteMex.Licensing.KiwiCatTools.COMWrapper
{
  /// <summary>
  /// Product license.
  /// </summary>
  [ComVisible(true)]
  [Guid("36B1F61F-1157-4F62-8928-3DEEB05FE96E")]
  public class ProductLicenseWrapper : IProductLicenseWrapperGen3
  {
    /// <summary>
    /// This stays null when COM creates the object through the parameterless constructor, and every
    /// member below then fails on first use.
    /// </summary>
    private readonly IProductLicense license;

    /// <summary>
    /// ProductLicenseWrapper.
    /// </summary>
    public ProductLicenseWrapper()
    {
    }

    /// <summary>
    /// ProductLicenseWrapper.
    /// </summary>
    public ProductLicenseWrapper(IProductLicense pl)
    {
      // The reference is kept as given, with no null check. Calls are forwarded live, so values
      // reflect the underlying license at read time.
      license = pl;
    }

    #region IProductLicenseWrapper Members

    /// <summary>
    /// License type.
    /// </summary>
    public LicenseTypeWrapper LicenseType
    {
      // The numeric value maps straight across. It only matches a named LicenseTypeWrapper value
      // if the underlying type uses the same numbers, for example Commercial = 4.
      get { return (LicenseTypeWrapper)license.LicenseType; }
    }

    /// <summary>
    /// Product name.
    /// </summary>
    public string ProductName
    {
      get { return license.ProductName; }
    }

    /// <summary>
    /// Product version.
    /// </summary>
    public string ProductVersion
    {
      // This reports the license version, not the product version string. For example, a license
      // version of 7 reads as "7".
      get { return license.LicenseVersion.ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// License version.
    /// </summary>
    public int LicenseVersion
    {
      get { return license.LicenseVersion; }
    }

    /// <summary>
    /// Display Name.
    /// </summary>
    public string DisplayName
    {
      get { return license.DisplayName; }
    }

    /// <summary>
    /// Activation key.
    /// </summary>
    public string ActivationKey
    {
      get { return license.ActivationKey; }
    }

    /// <summary>
    /// Expiration.
    /// </summary>
    public DateTime Expiration
    {
      get { return license.Expiration; }
    }

    /// <summary>
    /// Expiration days left.
    /// </summary>
    public int ExpirationDaysLeft
    {
      get { return license.ExpirationDaysLeft; }
    }

    /// <summary>
    /// Upgradable.
    /// </summary>
    public bool Upgradable
    {
      get { return license.Upgradable; }
    }

    /// <summary>
    /// Maintanance Expiration.
    /// </summary>
    public DateTime MaintenanceExpiration
    {
      get { return license.MaintenanceExpiration; }
    }

    /// <summary>
    /// Gets feature wrapper.
    /// </summary>
    /// <param name="featureName">feature name</param>
    /// <returns>LicenseFeatureWrapper</returns>
    public LicenseFeatureWrapper GetFeature(string featureName)
    {
      // A FeatureNotAvailableException from the license passes to the caller here, unlike in
      // GetFeatureHelper.
      return new LicenseFeatureWrapper(license.GetFeature(featureName));
    }

    /// <summary>
    /// Checkout feature.
    /// </summary>
    /// <param name="featureName">featureName</param>
    /// <param name="instances">instances</param>
    /// <returns>number of checked out instances</returns>
    public int CheckoutFeature(string featureName, int instances)
    {
      // A negative count wraps under the cast to ulong, and a result above int.MaxValue wraps when
      // narrowed back to int.
      return (int)license.CheckoutFeature(featureName, (ulong)instances);
    }

    /// <summary>
    /// Checkin feature.
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="instances"></param>
    /// <returns>number of checked in instances</returns>
    public int CheckinFeature(string featureName, int instances)
    {
      // This uses the same signed/unsigned casts as CheckoutFeature, with the same wrap on
      // negative or very large values.
      return (int)license.CheckinFeature(featureName, (ulong)instances);
    }

    /// <summary>
    /// Gets feature availability and maxValue.
    /// </summary>
    /// <param name="featureName">feature name</param>
    /// <param name="avail">available instances</param>
    /// <param name="maxVal">max instances</param>
    /// <returns>true is operation was successfull</returns>
    public bool GetFeatureHelper(string featureName, out int avail, out int maxVal)
    {
      // The out values are always assigned, so on failure the caller sees zeros, not unset values.
      avail = 0;
      maxVal = 0;
      LicenseFeature lf;

      try
      {
        // A missing feature is reported as false here, not thrown. Any other exception still
        // escapes to the caller.
        lf = license.GetFeature(featureName);
      }
      catch (FeatureNotAvailableException)
      {
        lf = null;
      }

      if (lf != null)
      {
        // Narrowing casts: counts above int.MaxValue wrap to negative numbers.
        avail = (int)lf.Available;
        maxVal = (int)lf.MaxValue;

        return true;
      }

      return false;
    }
    #endregion
  }
}
