// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>An account contact (BILLING.ACCTCNTC), handed to the rebate formulas by its key.</summary>
    public class AccountContact : Component, IAccountContact
    {
        public AccountContact(IAccessUser user) : base(user)
        {
        }

        public int AccountContactKey { get; set; }

        public Result LoadByKey()
        {
            return QueryRow("SELECT ACCOUNTCONTACTKEY FROM BILLING.ACCTCNTC WHERE ACCOUNTCONTACTKEY = @Key", P("Key", AccountContactKey)) == null
                ? Result.NoDataFound : Result.Success;
        }
    }
}
