// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A formula of the server by its key; key 1 is "no formula".</summary>
    public class EventHandler : Component, IEventHandler
    {
        public EventHandler(IAccessUser user) : base(user)
        {
            HandlerKey = 1;
        }

        public int HandlerKey { get; set; }

        public Result LoadByKey()
        {
            return HandlerKey > 1
                ? new Result(this, 1, ResultSeverity.Error, "Formula " + HandlerKey + " is not part of the stand-in")
                : Result.Success;
        }
    }
}
