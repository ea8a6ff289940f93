// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>The failed result of the row of one object.</summary>
    public class AssociatedObjectResult<T>
    {
        public AssociatedObjectResult(T associatedObject, Result failedResult)
        {
            AssociatedObject = associatedObject;
            FailedResult = failedResult;
        }

        public T AssociatedObject { get; private set; }
        public Result FailedResult { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as AssociatedObjectResult<T>;
            return other != null && Equals(other.AssociatedObject, AssociatedObject);
        }

        public override int GetHashCode()
        {
            return AssociatedObject == null ? 0 : AssociatedObject.GetHashCode();
        }
    }
}
