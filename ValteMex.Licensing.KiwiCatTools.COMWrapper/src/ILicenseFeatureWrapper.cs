using System;
using System.Runtime.InteropServices;

namespace ValteMex.Licensing.KiwiCatTools.COMWrapper
{
  /// <summary>
  /// ILicenseFeatureWrapper wrapper
  /// </summary>
  [ComVisible(true)]
  [Guid("ECA35A90-CCD6-4EC0-8799-1B54C35EBF6C")]
  public interface ILicenseFeatureWrapper
  {
    /// <summary>
    /// MaxValue
    /// </summary>
    int MaxValue { get; }

    /// <summary>
    /// Name
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Available
    /// </summary>
    int Available { get; }
  }
}
