// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.AccessControl;

namespace Welririx.Core.Business
{
    /// <summary>What every business component (and the access user) offers.</summary>
    public interface IComponent
    {
        ComponentBatchFlags BatchFlags { get; set; }
        IAccessUser UserInfo { get; set; }

        /// <summary>Loads the component's record by its key; a component without one cannot.</summary>
        Result LoadByKey()
        {
            return new Result(this, 1, ResultSeverity.Error, GetType().Name + " does not load by key");
        }
    }
}
