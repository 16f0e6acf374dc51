using System.Runtime.InteropServices;

namespace ValteMex.Licensing.KiwiCatTools.COMWrapper
{
  /// <area>Public</area>
  /// <summary>
  /// Different types of licenses.
  /// </summary>
  [ComVisible(true)]
  [Guid("7D4744AE-7C53-4767-BB1B-B6EE40840596")]
  public enum LicenseTypeWrapper : byte
  {
    /// <summary>
    /// Evaluation License.
    /// </summary>
    Evaluation = 0,

    /// <summary>
    /// EvalExtension License.
    /// </summary>
    EvalExtension = 1,

    /// <summary>
    /// FreeTool License.
    /// </summary>
    FreeTool = 3,

    /// <summary>
    /// Commercial License.
    /// </summary>
    Commercial = 4,

    /// <summary>
    /// VolumeCommercial License.
    /// </summary>
    VolumeCommercial = 7,

    /// <summary>
    /// Beta License.
    /// </summary>
    Beta = 6,

    /// <summary>
    /// Managed Service Provider License.
    /// </summary>
    MSP = 8
  }
}
