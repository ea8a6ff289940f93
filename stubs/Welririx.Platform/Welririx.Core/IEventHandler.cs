// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core
{
    /// <summary>A formula (event handler) of the server, known by its key; keys of 1 or less mean none.</summary>
    public interface IEventHandler
    {
        int HandlerKey { get; set; }
        FormulaEvent Event { get; }
    }
}
