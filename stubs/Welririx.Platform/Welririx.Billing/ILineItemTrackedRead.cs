// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A LineItemTrackedRead record; names its table for the SQL builders.</summary>
    public interface ILineItemTrackedRead : IComponent
    {

    }
}
