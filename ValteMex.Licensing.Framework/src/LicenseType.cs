namespace ValteMex.Licensing.Framework
{
    /// <summary>
    /// Different types of licenses. The COM wrapper's LicenseTypeWrapper mirrors these numbers, so
    /// a value must not be renumbered.
    /// </summary>
    public enum LicenseType : byte
    {
        Evaluation = 0,
        EvalExtension = 1,
        FreeTool = 3,
        Commercial = 4,
        Beta = 6,
        VolumeCommercial = 7,
        MSP = 8
    }
}
