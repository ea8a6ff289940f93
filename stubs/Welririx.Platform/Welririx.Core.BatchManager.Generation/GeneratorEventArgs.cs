// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.BatchManager.Generation
{
    public class GeneratorEventArgs : EventArgs
    {
        public GeneratorEventArgs(GeneratorStage stage)
        {
            Stage = stage;
        }

        public GeneratorStage Stage { get; private set; }
    }
}
