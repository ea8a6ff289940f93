// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.Data;
using Welririx.Core.Security;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>Gives the query set of a kind for a provider.</summary>
    public static class QueryService
    {
        public static T ResolveFor<T>() where T : class
        {
            return ResolveFor<T>(UserSecurityService.CurrentUser.GetProvider());
        }

        public static T ResolveFor<T>(CDBProvider provider) where T : class
        {
            return (T)Activator.CreateInstance(typeof(T), provider);
        }
    }
}
