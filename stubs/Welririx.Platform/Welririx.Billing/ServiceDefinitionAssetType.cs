// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Asset type of a service definition.</summary>
    public enum ServiceDefinitionAssetType
    {
        Unknown = 0,
        Water = 1,
        Sewer = 2,
        Storm = 3,
        StormWater = 4,
        UnMetered = 5,
        Waste = 6,
        OwnerService = 7,
        ServicePoint = 8,
        WaterMeter = Water,
        SewerMeter = Sewer,
        StormWaterMeter = Storm,
        Stormwater = StormWater
    }
}
