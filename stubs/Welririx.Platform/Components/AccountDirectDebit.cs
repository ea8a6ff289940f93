// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>An account's direct-debit mandate (BILLING.ACCOUNTDIRECTDEBIT), loaded by account.</summary>
    public class AccountDirectDebit : Component, IAccountDirectDebit
    {
        public AccountDirectDebit(IAccessUser user) : base(user)
        {
            Account = new Account(user);
        }

        public IAccount Account { get; private set; }
        public int IdentityBankingKey { get; private set; }

        public Result Load()
        {
            var row = QueryRow("SELECT IDENTITYBANKINGKEY FROM BILLING.ACCOUNTDIRECTDEBIT WHERE ACCOUNTKEY = @Key", P("Key", Account.AccountKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Account " + Account.AccountKey + " has no direct debit");
            IdentityBankingKey = Converter.CastToInt(row["IDENTITYBANKINGKEY"]);
            return Result.Success;
        }
    }
}
