/*
 * Stores, finds and activates licenses through one shared instance, whose folder and server
 * address are read once. A lookup walks the .lic files of one product and license version and
 * parses each one. It returns the first license that matches and that the server accepts when the
 * raw bytes are posted to confirm. Activation posts form-encoded fields to activate and writes the
 * returned bytes through StoreLicense. In an interactive lookup the wizard runs between two
 * lookups, so its outcome counts only through the file it wrote.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

using ValteMex.Licensing.Framework.Interfaces;

namespace ValteMex.Licensing.Framework
{
    /// <summary>
    /// Keeps licenses in the license store folder, one file a license:
    /// &lt;store&gt;\&lt;app&gt;\&lt;license version&gt;\&lt;family id&gt;.lic. A license cannot be
    /// checked offline without the maker's key, which this source does not hold, so a stored
    /// license counts only once the licence server confirms it. The store folder and the server's
    /// address are the settings VALTEMEX_LICENSE_STORE and VALTEMEX_LICENSE_SERVER; without a server
    /// address, or without an answer, every check is refused.
    /// </summary>
    public class LicenseManager : ILicenseManagerGen3
    {
        /// <summary>
        /// Guards the lazy creation below, so concurrent first calls still make only one instance.
        /// </summary>
        private static readonly object InstanceLock = new object();
        private static LicenseManager _instance;

        private readonly string _storeFolder;
        /// <summary>
        /// Null when VALTEMEX_LICENSE_SERVER is unset, and AskServer then refuses without sending
        /// any request.
        /// </summary>
        private readonly string _serverUrl;

        private LicenseManager(string storeFolder, string serverUrl)
        {
            _storeFolder = storeFolder;
            _serverUrl = serverUrl;
        }

        /// <summary>
        /// The one instance, made from the settings on first use.
        /// </summary>
        public static LicenseManager GetInstance()
        {
            // The settings are read on the first call only, so later changes within the process do
            // not reach the instance. Without a store setting, the folder is ValteMex\Licenses
            // under common application data.
            lock (InstanceLock)
                return _instance ?? (_instance = new LicenseManager(
                    Environment.GetEnvironmentVariable("VALTEMEX_LICENSE_STORE")
                        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValteMex", "Licenses"),
                    Environment.GetEnvironmentVariable("VALTEMEX_LICENSE_SERVER")));
        }

        #region ILicenseManagerGen3 Members

        /// <exception cref="ArgumentException">The bytes are no license.</exception>
        public void StoreLicense(string appName, int licenseVersion, LicenseType type, byte[] licenseBytes)
        {
            // Parsing comes first, so bytes that are no license throw before any folder or file is
            // made. The file name comes from the license's own family id, so a second license of
            // the same family overwrites the first. The folder comes from the given appName, and
            // FindConfirmedLicense later skips a license whose Product differs from it.
            var license = new ProductLicense(licenseBytes);
            string path = LicensePath(appName, licenseVersion, license.LicenseFamilyId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, licenseBytes);
        }

        public bool RemoveLicense(string appName, int licenseVersion, uint licenseFamilyId)
        {
            string path = LicensePath(appName, licenseVersion, licenseFamilyId);
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }

        public IProductLicense GetLicense(string productName, string productVersion, bool interactive, DateTime productRtmDate)
        {
            // For "9.4 Beta" the version is 9.4, the specification is Beta and the license version
            // is the major part, 9; a bare "9" becomes 9.0. No forced online check is asked for.
            ProductVersionData version = LicenseHelper.GetProductVersionFromProductVersionString(productVersion);
            return GetLicense(productName, version.Version, version.Specification, version.Version.Major, productRtmDate, interactive, false);
        }

        /// <summary>
        /// Every check asks the licence server, so forceOnlineCheck changes nothing. With interactive
        /// set and no license, the activation wizard is shown first and the store is looked at again.
        /// </summary>
        public IProductLicense GetLicense(string productName, Version productVersion, string productVersionSpecification, int licenseVersion, DateTime productRtmDate, bool interactive, bool forceOnlineCheck)
        {
            IProductLicense license = FindConfirmedLicense(productName, licenseVersion);
            if (license == null && interactive)
            {
                // The wizard's DialogResult is not read: only a file it may have written decides,
                // through the second lookup. The product version and specification serve only this
                // wizard.
                using (Form wizard = GetActivationWizard(productName, new ProductVersionData(productVersion, productVersionSpecification), licenseVersion, productRtmDate))
                    wizard.ShowDialog();
                license = FindConfirmedLicense(productName, licenseVersion);
            }
            return license;
        }

        #endregion

        public static Form GetActivationWizard(string appName, ProductVersionData productVersion, int licenseVersion, DateTime productRtmDate)
        {
            return new ActivationWizard(GetInstance(), appName, productVersion, licenseVersion);
        }

        public static Form GetShowLimitationForm(string limitationText, string productName)
        {
            return new LimitationForm(limitationText, productName, null, null);
        }

        public static void ShowLimitation(string limitationText, string productName)
        {
            ShowModal(new LimitationForm(limitationText, productName, null, null));
        }

        public static void ShowLimitation(string limitationText, string productName, string buttonText)
        {
            ShowModal(new LimitationForm(limitationText, productName, buttonText, null));
        }

        /// <summary>
        /// Unlike the three-argument overload, buttonText comes before productName here. The
        /// Activate button gets a factory, so each click builds a new wizard that LimitationForm
        /// disposes once it closes.
        /// </summary>
        public static void ShowLimitation(string limitationText, string buttonText, string productName, ProductVersionData productVersion, int licenseVersion, bool showActivationButton, DateTime productRtmDate)
        {
            ShowModal(new LimitationForm(limitationText, productName, buttonText,
                showActivationButton ? () => GetActivationWizard(productName, productVersion, licenseVersion, productRtmDate) : (Func<Form>)null));
        }

        /// <summary>
        /// Asks the licence server for a license of the activation key, and stores what it returns.
        /// </summary>
        /// <returns>true when activated; message then tells of it, or else of the refusal.</returns>
        internal bool Activate(string appName, ProductVersionData productVersion, int licenseVersion, string activationKey, out string message)
        {
            // For Syslog, version 9.4 Beta, license version 9 and key K, the body is
            // product=Syslog&version=9.4%20Beta&licenseVersion=9&key=K. A null key is sent as
            // empty, and AskServer posts the text as application/octet-stream.
            string request = "product=" + Uri.EscapeDataString(appName) + "&version=" + Uri.EscapeDataString(productVersion.ToString())
                + "&licenseVersion=" + licenseVersion + "&key=" + Uri.EscapeDataString(activationKey ?? string.Empty);
            if (!AskServer("activate", Encoding.UTF8.GetBytes(request), out byte[] answer, out message))
                return false;
            try
            {
                // The answer is parsed here for its type and parsed again inside StoreLicense.
                // Bytes that are no license give an ArgumentException, which is caught below. File
                // system errors from the write are not caught and reach the caller.
                StoreLicense(appName, licenseVersion, new ProductLicense(answer).LicenseType, answer);
                message = "The product is activated.";
                return true;
            }
            catch (ArgumentException ex)
            {
                message = ex.Message;
                return false;
            }
        }

        private IProductLicense FindConfirmedLicense(string productName, int licenseVersion)
        {
            string folder = Path.Combine(_storeFolder, productName, licenseVersion.ToString());
            if (!Directory.Exists(folder))
                return null;
            // GetFiles gives no defined order, so when several files qualify, which one is
            // returned is not fixed. Each candidate costs one server round trip.
            foreach (string file in Directory.GetFiles(folder, "*.lic"))
            {
                byte[] bytes = File.ReadAllBytes(file);
                ProductLicense license;
                try
                {
                    license = new ProductLicense(bytes);
                }
                catch (ArgumentException)
                {
                    continue;
                }
                // The file's place alone is not enough: the Product and LicenseVersion in the XML
                // must match as well, and the server must accept the bytes. The server's answer
                // body and message are discarded.
                if (license.ProductName == productName && license.LicenseVersion == licenseVersion
                    && AskServer("confirm", bytes, out _, out _))
                    return license;
            }
            return null;
        }

        /// <summary>
        /// Posts to the licence server; only an answer of 200 OK is a yes.
        /// </summary>
        private bool AskServer(string action, byte[] body, out byte[] answer, out string message)
        {
            answer = null;
            if (string.IsNullOrEmpty(_serverUrl))
            {
                message = "No licence server is set.";
                return false;
            }
            try
            {
                // Trimming trailing slashes keeps an address that ends in a slash from giving a
                // double slash before the action.
                var request = (HttpWebRequest)WebRequest.Create(_serverUrl.TrimEnd('/') + "/" + action);
                request.Method = "POST";
                request.Timeout = 15000;
                request.ContentType = "application/octet-stream";
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var content = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(content);
                    answer = content.ToArray();
                    message = response.StatusDescription;
                    // A 2xx status other than 200, such as 204, still yields the body but counts
                    // as a refusal.
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest throws for error statuses such as 403, and the refusal text is
                // then read from the response body. A failure with no response, such as a timeout,
                // gives the exception's own message instead. Exceptions other than WebException
                // propagate to the caller.
                message = ex.Response is HttpWebResponse refusal
                    ? new StreamReader(refusal.GetResponseStream()).ReadToEnd()
                    : ex.Message;
                return false;
            }
        }

        private string LicensePath(string appName, int licenseVersion, uint licenseFamilyId)
        {
            // Family id 7 of Syslog, license version 9, gives <store>\Syslog\9\7.lic.
            return Path.Combine(_storeFolder, appName, licenseVersion.ToString(), licenseFamilyId + ".lic");
        }

        private static void ShowModal(Form form)
        {
            using (form)
                form.ShowDialog();
        }
    }
}
