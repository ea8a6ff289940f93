// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>A row that failed: the component it was associated with and the failure.</summary>
    public class AssociatedObjectResult<T>
    {
        internal AssociatedObjectResult(T associatedObject, Result failedResult)
        {
            AssociatedObject = associatedObject;
            FailedResult = failedResult;
        }

        public T AssociatedObject { get; private set; }
        public Result FailedResult { get; private set; }
    }
}
