// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Security;

namespace Welririx.Core.Data.Paging
{
    public static class PagerFactory
    {
        /// <summary>
        /// A pager over the rows of the query (T names the component the rows are of), on a
        /// connection of its own for the current user's database.
        /// </summary>
        public static StaticFreeformPager CreateStaticFreeformPagerFor<T>(string select, string from, string where, string orderBy)
        {
            return new StaticFreeformPager((CDBProvider)UserSecurityService.CurrentUser.UsersDefaultProvider.Clone(), select, from, where, orderBy);
        }
    }
}
