// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    public class DepositTransaction : Component, IDepositTransaction
    {
        public DepositTransaction(IAccessUser user) : base(user)
        {
        }

        public long DepositTransactionNumber { get; set; }

        /// <summary>The transaction's account (null until loaded, or when it has none).</summary>
        public IAccount Account { get; private set; }

        /// <summary>Loads the transaction and its account; NoDataFound when there is none.</summary>
        public Result LoadByKey()
        {
            var row = QueryRow("SELECT ACCOUNTKEY FROM BILLING.DEPTRAN WHERE DEPTRANNO = @Key", P("Key", DepositTransactionNumber));
            if (row == null)
                return Result.NoDataFound;
            Account = AccountTransaction.LoadAccount(UserInfo, row["ACCOUNTKEY"]);
            return Result.Success;
        }
    }
}
