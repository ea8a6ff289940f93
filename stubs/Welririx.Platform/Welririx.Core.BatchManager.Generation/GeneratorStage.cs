// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.BatchManager.Generation
{
    /// <summary>The stages of a generation, in the order they run.</summary>
    /// <remarks>
    /// The start stage is spelled Initialize or PreGeneration, the closing stage PostProcess or
    /// PostGeneration: each pair is one value.
    /// </remarks>
    public enum GeneratorStage
    {
        PreGeneration = 1,
        Initialize = 1,
        Generation = 2,
        PostGeneration = 3,
        PostProcess = 3,
        Retrieval = 4,
        Stage = 6
    }
}
