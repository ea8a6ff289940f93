// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The service-date settings of a bill type.</summary>
    public interface IServiceDatesForBillType
    {

    }
}
