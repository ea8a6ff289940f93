// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A formula (event handler) of the server, known by its key; keys of 1 or less mean none.</summary>
    public interface IEventHandler : IComponent
    {
        int HandlerKey { get; set; }
        FormulaEvent Event { get; }
        Result LoadByKey();
    }
}
