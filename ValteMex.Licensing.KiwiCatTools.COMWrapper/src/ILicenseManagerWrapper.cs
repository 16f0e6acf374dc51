using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValteMex.Licensing.KiwiCatTools.COMWrapper
{
  /// <summary>
  /// ILicenseManager wrapper
  /// </summary>
  [ComVisible(true)]
  [Guid("EE6B2FF1-1E37-4006-82F4-EEF22FB9174F")]
  public interface ILicenseManagerWrapper
  {
    /// <summary>
    /// Store given licence
    /// </summary>
    /// <param name="appName"></param>
    /// <param name="appVersion"></param>
    /// <param name="type"></param>
    /// <param name="licenseBytes"></param>
    void StoreLicense(string appName, string appVersion, LicenseTypeWrapper type, Byte[] licenseBytes);

    /// <summary>
    /// Remove license
    /// </summary>
    /// <param name="appName"></param>
    /// <param name="appVersion"></param>
    /// <param name="licenseFamilyId"></param>
    bool RemoveLicense(string appName, string appVersion, int licenseFamilyId);

    /// <summary>
    /// Get license for product
    /// </summary>    
    /// <param name="productName"></param>
    /// <param name="productVersion"></param>
    /// <param name="interactive"></param>
    /// <param name="productRtmDate"></param>
    /// <returns></returns>
    ProductLicenseWrapper GetLicense(string productName, string productVersion, bool interactive, DateTime productRtmDate);

    /// <summary>
    /// Get Activation Wizard Form
    /// </summary>
    /// <param name="appName"></param>
    /// <param name="appVersion"></param>
    /// <param name="productRtmDate"></param>
    /// <returns></returns>
    Form GetActivationWizard(string appName, string appVersion, DateTime productRtmDate);

    /// <summary>
    /// Get Show Limitation form
    /// </summary>
    /// <param name="limitationText"></param>
    /// <param name="productName"></param>
    /// <returns></returns>
    Form GetShowLimitationForm(string limitationText, string productName);

    /// <summary>
    /// Shows default limitation form.
    /// </summary>
    /// <param name="limitationText"></param>
    /// <param name="productName"></param>
    void ShowLimitation(string limitationText, string productName);

    /// <summary>
    /// Shows default limitation form with custom button.
    /// </summary>
    /// <param name="limitationText"></param>
    /// <param name="productName"></param>
    /// <param name="buttonText"></param>
    void ShowLimitationEx2(string limitationText, string productName, string buttonText);

    /// <summary>
    /// Shows limitation form.
    /// </summary>
    /// <param name="limitationText"></param>
    /// <param name="buttonText"></param>
    /// <param name="productName"></param>
    /// <param name="productVersion"></param>
    /// <param name="showActivationButton"></param>
    /// <param name="productRtmDate"></param>
    void ShowLimitationEx(string limitationText, string buttonText, string productName, string productVersion, bool showActivationButton, DateTime productRtmDate);
  }


  /// <summary>
  /// ILicenseManagerWrapper wrapper for Gen3
  /// </summary>
  [ComVisible(true)]
  [Guid("B196282C-3CFB-4D99-BEEF-47E984033520")]
  public interface ILicenseManagerWrapperGen3 : ILicenseManagerWrapper
  {
    /// <summary>
    /// Store given licence
    /// </summary>
    /// <param name="appName"></param>
    /// <param name="licenseVersion"></param>
    /// <param name="type"></param>
    /// <param name="licenseBytes"></param>
    void StoreLicenseGen3(string appName, int licenseVersion, LicenseTypeWrapper type, Byte[] licenseBytes);

    /// <summary>
    /// Remove license
    /// </summary>
    /// <param name="appName"></param>
    /// <param name="licenseVersion"></param>
    /// <param name="licenseFamilyId"></param>
    bool RemoveLicenseGen3(string appName, int licenseVersion, int licenseFamilyId);

    /// <summary>
    /// Get license for product
    /// </summary>
    /// <param name="productName"></param>
    /// <param name="productVersion"></param>
    /// <param name="productVersionSpecification"></param>
    /// <param name="licenseVersion"></param>
    /// <param name="productRtmDate"></param>
    /// <param name="interactive"></param>
    /// <param name="forceOnlineCheck"></param>
    /// <returns></returns>
    ProductLicenseWrapper GetLicenseGen3(string productName, string productVersion, string productVersionSpecification, int licenseVersion, DateTime productRtmDate, bool interactive, bool forceOnlineCheck);

    /// <summary>
    /// Get Activation Wizard Form
    /// </summary>
    /// <param name="appName"></param>
    /// <param name="appVersion"></param>
    /// <param name="appVersionSpecification"></param>
    /// <param name="licenseVersion"></param>
    /// <param name="productRtmDate"></param>
    /// <returns></returns>
    Form GetActivationWizardGen3(string appName, string appVersion, string appVersionSpecification, int licenseVersion, DateTime productRtmDate);

    /// <summary>
    /// Shows limitation form.
    /// </summary>
    /// <param name="limitationText"></param>
    /// <param name="buttonText"></param>
    /// <param name="productName"></param>
    /// <param name="productVersion"></param>
    /// <param name="productVersionSpecification"></param>
    /// <param name="licenseVersion"></param>
    /// <param name="showActivationButton"></param>
    /// <param name="productRtmDate"></param>
    void ShowLimitationGen3(string limitationText, string buttonText, string productName, string productVersion, string productVersionSpecification, int licenseVersion, bool showActivationButton, DateTime productRtmDate);
  }
}
