using System;

namespace ValteMex.Licensing.Framework
{
    /// <summary>
    /// A product version together with its specification, such as an edition name.
    /// </summary>
    public class ProductVersionData
    {
        public ProductVersionData(Version version, string specification)
        {
            Version = version;
            Specification = specification;
        }

        public Version Version { get; }

        public string Specification { get; }

        public override string ToString()
            => string.IsNullOrEmpty(Specification) ? Version.ToString() : Version + " " + Specification;
    }
}
