using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ValteMex.Licensing.Framework;
using ValteMex.Licensing.Framework.Interfaces;

namespace ValteMex.Licensing.KiwiCatTools.COMWrapper
{
  /// <summary>
  /// LicenseManagerWrapper
  /// </summary>
  [ComVisible(true)]
  [ClassInterface(ClassInterfaceType.None)]
  [Guid("473E4273-FAA0-45CD-BBE1-62ED9FBDE89A")]
  public class LicenseManagerWrapper : ILicenseManagerWrapperGen3
  {
    /// <summary>
    /// Every call goes through this one instance, taken once when the COM object is created. The
    /// form and limitation calls below use static LicenseManager members and do not touch it.
    /// </summary>
    private readonly ILicenseManagerGen3 licenseManager;

    /// <summary>
    /// LicenseManagerWrapper
    /// </summary>
    public LicenseManagerWrapper()
    {
      // The manager is fetched at construction, so a failure in GetInstance surfaces to the COM
      // client as a failed object creation, not as a failed method call.
      licenseManager = LicenseManager.GetInstance();
    }

    #region ILicenseManagerWrapper Members

    /// <area>Public</area>
    /// <summary>
    /// Store license in license storage.
    /// </summary>
    /// <param name="appName">string containing product application name.</param>
    /// <param name="appVersion">string containing product application version.</param>
    /// <param name="type">license type to store.</param>
    /// <param name="licenseBytes">array of bytes containing license to store.</param>
    [Obsolete("This method is obsolete. Use StoreLicenseGen3(string appName, int appVersion, LicenseTypeWrapper type, byte[] licenseBytes) instead.")]
    public void StoreLicense(string appName, string appVersion, LicenseTypeWrapper type, byte[] licenseBytes)
    {
      // Legacy entry point. The version string is turned into a license version and passed to
      // StoreLicenseGen3, which stores the license.
      StoreLicenseGen3(appName, LicenseHelper.GetLicenseVersionFromProductVersion(appVersion), type, licenseBytes);
    }

    /// <summary>
    /// Store license in license storage.
    /// </summary>
    /// <param name="appName">string containing product application name.</param>
    /// <param name="licenseVersion">License Version for RemoteStore.</param>
    /// <param name="type">license type to store.</param>
    /// <param name="licenseBytes">array of bytes containing license to store.</param>
    public void StoreLicenseGen3(string appName, int licenseVersion, LicenseTypeWrapper type, byte[] licenseBytes)
    {
      licenseManager.StoreLicense(appName, licenseVersion, (LicenseType)type, licenseBytes);
    }

    /// <summary>
    /// Remove license.
    /// </summary>
    /// <param name="appName">Calling application name.</param>
    /// <param name="appVersion">Calling application version.</param>
    /// <param name="licenseFamilyId">License name.</param>
    /// <returns>True if the license was removed else returns False</returns>
    [Obsolete("This method is obsolete. Use RemoveLicenseGen3(string appName, int licenseVersion, int licenseFamilyId) instead.")]
    public bool RemoveLicense(string appName, string appVersion, int licenseFamilyId)
    {
      // Legacy entry point. The string version is mapped to an integer license version by the
      // helper, so both overloads reach the same removal path.
      return RemoveLicenseGen3(appName, LicenseHelper.GetLicenseVersionFromProductVersion(appVersion), licenseFamilyId);
    }

    /// <summary>
    /// Remove license.
    /// </summary>
    /// <param name="appName">Calling application name.</param>
    /// <param name="licenseVersion">License Version for RemoteStore.</param>
    /// <param name="licenseFamilyId">License name.</param>
    /// <returns>True if the license was removed else returns False</returns>
    public bool RemoveLicenseGen3(string appName, int licenseVersion, int licenseFamilyId)
    {
      // A negative family id wraps under the unchecked cast to uint. For example, -1 becomes
      // 4294967295, not an error.
      return licenseManager.RemoveLicense(appName, licenseVersion, (uint)licenseFamilyId);
    }

    /// <summary>
    /// Gets license for product.
    /// </summary>
    /// <param name="productName">Product name.</param>
    /// <param name="productVersion">Product version.</param>
    /// <param name="interactive">True if User interface could be displayed when getting license.</param>
    /// <param name="productRtmDate">Current product RTM Date</param>
    /// <returns>ProductLicense instance.</returns>
    [Obsolete("This method is obsolete. Use GetLicenseGen3(string productName, Version productVersion, string productVersionSpecification, int licenseVersion, DateTime productRtmDate, bool interactive, bool forceOnlineCheck) instead.")]
    public ProductLicenseWrapper GetLicense(string productName, string productVersion, bool interactive, DateTime productRtmDate)
    {
      // This calls the manager's string-version overload directly and does not map the string to a
      // license version here, unlike the other legacy members. The result is wrapped even if it is
      // null, so a null surfaces only when a property is read.
      return new ProductLicenseWrapper(licenseManager.GetLicense(productName, productVersion, interactive, productRtmDate));
    }

    /// <summary>
    /// Gets license for product.
    /// </summary>
    /// <param name="productName">Product name.</param>
    /// <param name="productVersion">Product version.</param>
    /// <param name="productVersionSpecification">Product name specification.</param>
    /// <param name="licenseVersion">License Version for RemoteStore.</param>
    /// <param name="productRtmDate">Current product RTM Date</param>
    /// <param name="interactive">True if User interface could be displayed when getting license.</param>
    /// <param name="forceOnlineCheck">Initiates an online/RSL check for a license.</param>
    /// <returns>ProductLicense instance.</returns>
    public ProductLicenseWrapper GetLicenseGen3(string productName, string productVersion, string productVersionSpecification, int licenseVersion, DateTime productRtmDate, bool interactive, bool forceOnlineCheck)
    {
      // new Version throws for null or for text that is not two to four dotted numbers, for
      // example "7.2" parses but "7" does not. No license lookup happens then. The wrapper is
      // built even if the lookup returns null.
      return new ProductLicenseWrapper(licenseManager.GetLicense(productName, new Version(productVersion), productVersionSpecification, licenseVersion, productRtmDate, interactive, forceOnlineCheck));
    }

    /// <summary>
    /// Gets activation wizard form.
    /// </summary>
    /// <param name="appName">Calling application name.</param>
    /// <param name="appVersion">Product version.</param>
    /// <param name="productRtmDate">Current product RTM Date</param>
    /// <returns>Form instance.</returns>
    [Obsolete("This method is obsolete. Use GetActivationWizardGen3(string appName, string appVersion, int licenseVersion, DateTime productRtmDate) instead.")]
    public Form GetActivationWizard(string appName, string appVersion, DateTime productRtmDate)
    {
      // The legacy form has no version specification, so an empty string is passed. The license
      // version is derived from the same version string that is passed on as appVersion.
      return GetActivationWizardGen3(appName, appVersion, string.Empty, LicenseHelper.GetLicenseVersionFromProductVersion(appVersion), productRtmDate);
    }

    /// <summary>
    /// Gets activation wizard form.
    /// </summary>
    /// <param name="appName">Calling application name.</param>
    /// <param name="appVersion">Product version.</param>
    /// <param name="appVersionSpecification">Product name specification.</param>
    /// <param name="licenseVersion">License Version for RemoteStore.</param>
    /// <param name="productRtmDate">Current product RTM Date</param>
    /// <returns>Form instance.</returns>
    public System.Windows.Forms.Form GetActivationWizardGen3(string appName, string appVersion, string appVersionSpecification, int licenseVersion, DateTime productRtmDate)
    {
      // This goes to the static LicenseManager, not the cached instance. new Version rejects
      // malformed version text before the wizard is built.
      return LicenseManager.GetActivationWizard(appName, new ProductVersionData(new Version(appVersion), appVersionSpecification), licenseVersion, productRtmDate);
    }

    /// <summary>
    /// Get Show Limitation form.
    /// </summary>
    /// <param name="limitationText">Limitation text message.</param>
    /// <param name="productName">Product name.</param>
    /// <returns>Form instance.</returns>
    public Form GetShowLimitationForm(string limitationText, string productName)
    {
      // The form is returned without being shown, so the caller owns showing and disposing it.
      return LicenseManager.GetShowLimitationForm(limitationText, productName);
    }

    /// <summary>
    /// Shows default limitation form.
    /// </summary>
    /// <param name="limitationText">Limitation text message.</param>
    /// <param name="productName">Product name.</param>
    public void ShowLimitation(string limitationText, string productName)
    {
      // The static manager decides how the form is displayed. No product version or license
      // version takes part in this path.
      LicenseManager.ShowLimitation(limitationText, productName);
    }

    /// <summary>
    /// Shows default limitation form with custom button.
    /// </summary>
    /// <param name="limitationText">Limitation text message.</param>
    /// <param name="productName">Product name.</param>
    /// <param name="buttonText">Limitation form custom button text.</param>
    public void ShowLimitationEx2(string limitationText, string productName, string buttonText)
    {
      // This is the same static call as ShowLimitation with an extra argument for the button
      // caption.
      LicenseManager.ShowLimitation(limitationText, productName, buttonText);
    }

    /// <summary>
    /// Shows limitation form.
    /// </summary>
    /// <param name="limitationText">Limitation text message.</param>
    /// <param name="buttonText">Custom button text.</param>
    /// <param name="productName">Calling application name.</param>
    /// <param name="productVersion">Calling application version.</param>
    /// <param name="showActivationButton">
    /// True if activation button is to be shown.</param>
    /// <param name="productRtmDate">Current product RTM Date</param>
    [Obsolete("This method is obsolete. Use ShowLimitationGen3(string limitationText, string buttonText, string productName, string productVersion, int licenseVersion, bool showActivationButton, DateTime productRtmDate) instead.")]
    public void ShowLimitationEx(string limitationText, string buttonText, string productName, string productVersion, bool showActivationButton, DateTime productRtmDate)
    {
      // Both values passed on come from the one version string: one through the product-version
      // helper and one through the license-version helper. Parsing is left to those helpers, not
      // to new Version.
      LicenseManager.ShowLimitation(limitationText, buttonText, productName, LicenseHelper.GetProductVersionFromProductVersionString(productVersion), LicenseHelper.GetLicenseVersionFromProductVersion(productVersion), showActivationButton, productRtmDate);
    }

    /// <summary>
    /// Shows limitation form.
    /// </summary>
    /// <param name="limitationText">Limitation text message.</param>
    /// <param name="buttonText">Custom button text.</param>
    /// <param name="productName">Calling application name.</param>
    /// <param name="productVersion">Calling application version.</param>
    /// <param name="productVersionSpecification">Product name specification.</param>
    /// <param name="licenseVersion">License Version for RemoteStore.</param>
    /// <param name="showActivationButton">True if activation button is to be shown.</param>
    /// <param name="productRtmDate">Current product RTM Date</param>
    public void ShowLimitationGen3(string limitationText, string buttonText, string productName, string productVersion, string productVersionSpecification, int licenseVersion, bool showActivationButton, DateTime productRtmDate)
    {
      // Unlike the legacy overload, the caller supplies the license version. It is not derived
      // from productVersion, so the two can disagree.
      LicenseManager.ShowLimitation(limitationText, buttonText, productName, new ProductVersionData(new Version(productVersion), productVersionSpecification), licenseVersion, showActivationButton, productRtmDate);
    }

    #endregion
  }
}
