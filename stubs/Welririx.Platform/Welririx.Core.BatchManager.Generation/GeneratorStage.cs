// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.BatchManager.Generation
{
    /// <summary>The stages of a generation, in the order they run.</summary>
    public enum GeneratorStage
    {
        Initialize,
        PreGeneration,
        Generation,
        PostGeneration,
        Stage1 = Generation,
        Stage2 = PostGeneration,
        Retrieval,
        PostProcess,
        Stage
    }
}
