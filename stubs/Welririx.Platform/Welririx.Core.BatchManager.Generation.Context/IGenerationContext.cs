// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.AccessControl;

namespace Welririx.Core.BatchManager.Generation.Context
{
    /// <summary>What a task needs of its context: the user it runs as.</summary>
    public interface IGenerationContext
    {
        IAccessUser User { get; set; }
    }
}
