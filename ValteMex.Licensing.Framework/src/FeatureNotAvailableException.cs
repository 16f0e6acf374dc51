using System;

namespace ValteMex.Licensing.Framework
{
    /// <summary>
    /// Thrown when a license does not hold the feature asked for.
    /// </summary>
    [Serializable]
    public class FeatureNotAvailableException : Exception
    {
        public FeatureNotAvailableException(string featureName)
            : base("The license has no feature " + featureName + ".")
        {
        }
    }
}
