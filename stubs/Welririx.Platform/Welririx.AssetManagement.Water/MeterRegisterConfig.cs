// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.AssetManagement.Water
{
    /// <summary>Register configuration of a water meter type, stored as one character.</summary>
    public enum MeterRegisterConfig
    {
        Single = 83,
        Positive = 80,
        Negative = 78
    }
}
