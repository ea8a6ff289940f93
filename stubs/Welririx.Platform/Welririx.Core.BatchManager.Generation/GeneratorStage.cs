// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.BatchManager.Generation
{
    /// <summary>
    /// The three stages of a generation, in the order they run. The processes name them each in
    /// their own way: Initialize, PreGeneration (startup); Generation, Retrieval, Stage1 (the
    /// repeated parallel stage); PostGeneration, PostProcess, Stage2 (cleanup).
    /// </summary>
    public enum GeneratorStage
    {
        PreGeneration = 1,
        Initialize = 1,
        Generation = 2,
        Retrieval = 2,
        Stage1 = 2,
        PostGeneration = 3,
        PostProcess = 3,
        Stage2 = 3
    }
}
