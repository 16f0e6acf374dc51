/*
 * Parses license XML from bytes into read-only properties plus a feature table, whose counts
 * change through CheckoutFeature and CheckinFeature. Any parse failure surfaces as one
 * ArgumentException, with the cause kept as inner exception. Failures include malformed XML, a
 * missing required attribute, or number, date or type text that does not parse. The license
 * manager catches this exception to skip or refuse the bytes. Feature counts live in this instance
 * only, so each fresh parse starts every feature at its maximum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace ValteMex.Licensing.Framework
{
    /// <summary>
    /// A license read from its bytes, an XML document such as
    /// &lt;License Product="Syslog" LicenseVersion="9" Type="Commercial" FamilyId="7"
    /// DisplayName="..." ActivationKey="..." Expiration="2027-06-30"
    /// MaintenanceExpiration="2027-06-30" Upgradable="true"&gt;&lt;Feature Name="..." Max="5"/&gt;
    /// &lt;/License&gt;. Reading one proves nothing: the license manager hands a license out only
    /// once the licence server has confirmed it.
    /// </summary>
    public class ProductLicense : IProductLicense
    {
        /// <summary>
        /// Keyed by each Feature's Name attribute, case-sensitively; when a name repeats, the last
        /// element wins.
        /// </summary>
        private readonly Dictionary<string, LicenseFeature> _features = new Dictionary<string, LicenseFeature>();

        /// <exception cref="ArgumentException">The bytes are no license.</exception>
        public ProductLicense(byte[] licenseBytes)
        {
            try
            {
                // With no resolver set, loading does not fetch any external DTD or entity.
                var document = new XmlDocument { XmlResolver = null };
                using (var stream = new MemoryStream(licenseBytes))
                    document.Load(stream);
                XmlElement license = document.DocumentElement;
                if (license == null || license.Name != "License")
                    throw new FormatException("The root element is not License.");

                ProductName = Required(license, "Product");
                LicenseVersion = int.Parse(Required(license, "LicenseVersion"), CultureInfo.InvariantCulture);
                // Type must be a LicenseType name in the same case, such as Commercial; Enum.Parse
                // also accepts numeric text.
                LicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), Required(license, "Type"));
                LicenseFamilyId = uint.Parse(Required(license, "FamilyId"), CultureInfo.InvariantCulture);
                DisplayName = license.GetAttribute("DisplayName");
                ActivationKey = license.GetAttribute("ActivationKey");
                Expiration = DateTime.Parse(Required(license, "Expiration"), CultureInfo.InvariantCulture);
                MaintenanceExpiration = DateTime.Parse(Required(license, "MaintenanceExpiration"), CultureInfo.InvariantCulture);
                // Only the exact text true counts, so True, 1 or a missing attribute all give
                // false.
                Upgradable = license.GetAttribute("Upgradable") == "true";
                // GetElementsByTagName finds Feature elements at any depth, and each feature
                // starts with all of its Max instances available.
                foreach (XmlElement feature in license.GetElementsByTagName("Feature"))
                    _features[Required(feature, "Name")] = new LicenseFeature(Required(feature, "Name"),
                        ulong.Parse(Required(feature, "Max"), CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                throw new ArgumentException("The bytes are no license: " + ex.Message, nameof(licenseBytes), ex);
            }
        }

        public LicenseType LicenseType { get; }

        public string ProductName { get; }

        public int LicenseVersion { get; }

        public uint LicenseFamilyId { get; }

        public string DisplayName { get; }

        public string ActivationKey { get; }

        public DateTime Expiration { get; }

        /// <summary>
        /// Counts whole calendar days: a license expiring tomorrow gives 1, and one expiring today
        /// or already past gives 0, never a negative number.
        /// </summary>
        public int ExpirationDaysLeft => Math.Max(0, (Expiration.Date - DateTime.Today).Days);

        public bool Upgradable { get; }

        public DateTime MaintenanceExpiration { get; }

        /// <summary>
        /// Throws FeatureNotAvailableException instead of returning null for an unknown name.
        /// </summary>
        public LicenseFeature GetFeature(string featureName)
        {
            if (!_features.TryGetValue(featureName, out LicenseFeature feature))
                throw new FeatureNotAvailableException(featureName);
            return feature;
        }

        /// <summary>
        /// Both calls delegate to the feature, which locks itself, so concurrent checkouts on one
        /// license cannot take more than Available. A checkin never raises Available above Max.
        /// </summary>
        public ulong CheckoutFeature(string featureName, ulong instances) => GetFeature(featureName).Checkout(instances);

        public ulong CheckinFeature(string featureName, ulong instances) => GetFeature(featureName).Checkin(instances);

        /// <summary>
        /// HasAttribute tells a missing attribute, which is refused, from an empty one, which is
        /// returned as empty text.
        /// </summary>
        private static string Required(XmlElement element, string name)
        {
            if (!element.HasAttribute(name))
                throw new FormatException(element.Name + " has no " + name + ".");
            return element.GetAttribute(name);
        }
    }
}
