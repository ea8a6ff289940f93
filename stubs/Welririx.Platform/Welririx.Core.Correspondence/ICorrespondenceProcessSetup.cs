// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;

namespace Welririx.Core.Correspondence
{
    /// <summary>A correspondence process setup (CORE_CORRESPONDENCE.CORRPROCESSSETUP).</summary>
    public interface ICorrespondenceProcessSetup : IComponent
    {
        int CorrespondenceProcessSetupKey { get; set; }
        bool IsLoaded { get; }
        Result LoadByKey();
        Result Load();
    }
}
