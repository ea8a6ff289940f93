// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>An account's delinquency record.</summary>
    public interface IAccountDelinquency : IComponent
    {
    }
}
