/*
 * Holds fixed feature-name strings, each exposed as a read-only static property over a private
 * constant.
 */
namespace ValteMex.Licensing.Framework
{
    /// <summary>
    /// Because each value is read through a property getter rather than a public const, assemblies
    /// that use these names read the string at run time instead of copying the literal into their
    /// own compiled code.
    /// </summary>
    public static class WellKnownFeatures
    {
        private const string isCumulativeFeatureName = "ValteMex.Is.Cumulative";
        public static string IsCumulativeFeatureName => isCumulativeFeatureName;

        private const string updateFrequencyFeatureName = "ValteMex.Update.Frequency";
        public static string UpdateFrequencyFeatureName => updateFrequencyFeatureName;

        private const string licenseTemplateIdFeatureName = "ValteMex.TemplateId";
        public static string LicenseTemplateIdFeatureName => licenseTemplateIdFeatureName;

        private const string customerIdFeatureName = "ValteMex.CustomerId";
        public static string CustomerIdFeatureName => customerIdFeatureName;

        private const string licenseAmountFeatureName = "ValteMex.LicenseAmount";
        public static string LicenseAmountFeatureName => licenseAmountFeatureName;

        private const string multiActivationRowIdFeatureName = "ValteMex.MultiActivationRowId";
        public static string MultiActivationRowIdFeatureName => multiActivationRowIdFeatureName;
    }
}
