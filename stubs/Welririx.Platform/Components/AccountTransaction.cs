// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    public class AccountTransaction : Component, IAccountTransaction
    {
        public AccountTransaction(IAccessUser user) : base(user)
        {
        }

        public long TransactionNumber { get; set; }

        /// <summary>The transaction's account (null until loaded, or when it has none).</summary>
        public IAccount Account { get; private set; }

        /// <summary>Loads the transaction and its account; NoDataFound when there is none.</summary>
        public Result LoadByKey()
        {
            var row = QueryRow("SELECT ACCOUNTKEY FROM BILLING.ACCTTRAN WHERE TRANNO = @Key", P("Key", TransactionNumber));
            if (row == null)
                return Result.NoDataFound;
            Account = LoadAccount(UserInfo, row["ACCOUNTKEY"]);
            return Result.Success;
        }

        internal static IAccount LoadAccount(IAccessUser user, object accountKey)
        {
            var account = new Account(user) { AccountKey = Converter.CastToInt(accountKey) };
            return account.LoadByKey().IsSuccess ? account : null;
        }
    }
}
