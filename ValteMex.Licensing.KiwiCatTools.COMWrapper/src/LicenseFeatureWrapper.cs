using System.Runtime.InteropServices;

using ValteMex.Licensing.Framework;

namespace ValteMex.Licensing.KiwiCatTools.COMWrapper
{
  /// <summary>
  /// LicenseFeature wrapper for COM.
  /// </summary>
  [Guid("15F6367B-BFCD-4FF0-9BE3-68FDB3B94CC7")]
  [ClassInterface(ClassInterfaceType.None)]
  [ComVisible(true)]
  public class LicenseFeatureWrapper : ILicenseFeatureWrapper
  {
    /// <summary>
    /// This is null when created through the parameterless COM constructor, and then every property
    /// throws.
    /// </summary>
    private readonly LicenseFeature feature;

    /// <summary>
    /// LicenseFeatureWrapper
    /// </summary>
    public LicenseFeatureWrapper()
    {
    }

    /// <summary>
    /// LicenseFeatureWrapper
    /// </summary>
    public LicenseFeatureWrapper(LicenseFeature feature)
    {
      this.feature = feature;
    }

    /// <summary>
    /// MaxValue
    /// </summary>
    public int MaxValue
    {
      // Unchecked narrowing to int: a maximum above int.MaxValue comes out negative.
      get { return (int)feature.MaxValue; }
    }

    /// <summary>
    /// Name
    /// </summary>
    public string Name
    {
      get { return feature.Name; }
    }

    /// <summary>
    /// Available
    /// </summary>
    public int Available
    {
      // This is narrowed the same way as MaxValue and is read live from the feature each time.
      get { return (int)feature.Available; }
    }
  }
}
