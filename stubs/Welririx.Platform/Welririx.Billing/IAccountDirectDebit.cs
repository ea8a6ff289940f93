// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>An account's direct-debit mandate (BILLING.ACCOUNTDIRECTDEBIT).</summary>
    public interface IAccountDirectDebit : IComponent
    {
        IAccount Account { get; }
        int IdentityBankingKey { get; }
        Result Load();
    }
}
