using System;

namespace ValteMex.Licensing.Framework
{
    /// <summary>
    /// Turns product version text, such as "9.4" or "9.4 Beta", into the versions the license
    /// manager works with.
    /// </summary>
    public static class LicenseHelper
    {
        /// <summary>
        /// The license version is the product's major version: "9.4" gives 9.
        /// </summary>
        public static int GetLicenseVersionFromProductVersion(string productVersion)
        {
            return GetProductVersionFromProductVersionString(productVersion).Version.Major;
        }

        /// <summary>
        /// The text up to the first space is the version, a bare major version counting as N.0;
        /// the rest is the specification.
        /// </summary>
        public static ProductVersionData GetProductVersionFromProductVersionString(string productVersion)
        {
            string text = productVersion.Trim();
            int space = text.IndexOf(' ');
            string version = space < 0 ? text : text.Substring(0, space);
            return new ProductVersionData(new Version(version.Contains(".") ? version : version + ".0"),
                space < 0 ? string.Empty : text.Substring(space + 1).Trim());
        }
    }
}
