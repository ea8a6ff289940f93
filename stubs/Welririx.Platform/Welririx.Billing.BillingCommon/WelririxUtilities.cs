// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Security;

namespace Welririx.Billing.BillingCommon
{
    public static class WelririxUtilities
    {
        /// <summary>A user of that name on the given provider; the first one made is the process's user.</summary>
        public static IAccessUser CreateAccessUser(CDBProvider provider, string userName)
        {
            var user = new AccessUser(provider, userName);
            if (UserSecurityService.CurrentUser == null)
                UserSecurityService.CurrentUser = user;
            return user;
        }
    }
}
