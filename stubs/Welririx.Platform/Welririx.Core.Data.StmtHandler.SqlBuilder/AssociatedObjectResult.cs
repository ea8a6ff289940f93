// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>An object whose row failed, with the failure.</summary>
    public class AssociatedObjectResult<T>
    {
        public AssociatedObjectResult(T associatedObject, Result failedResult)
        {
            AssociatedObject = associatedObject;
            FailedResult = failedResult;
        }

        public T AssociatedObject { get; private set; }
        public Result FailedResult { get; private set; }
    }
}
