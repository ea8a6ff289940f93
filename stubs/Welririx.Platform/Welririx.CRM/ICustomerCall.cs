// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;

namespace Welririx.CRM
{
    /// <summary>A customer call (CRM.CUSTOMERCALL).</summary>
    public interface ICustomerCall : IComponent
    {
        System.DateTime CallDateTime { get; set; }
    }
}
