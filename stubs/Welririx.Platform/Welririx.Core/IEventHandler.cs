// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core
{
    /// <summary>A formula (event handler) a setting points to; key 1 is none.</summary>
    public interface IEventHandler
    {
        int HandlerKey { get; }
    }
}
