using System.Collections.Generic;
using System.Linq;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.Data.Mapping;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    /// <summary>
    /// This class will handle the retrieval of the delinquency schemes for a given group.
    /// </summary>
    public class SchemeList
    {
        /// <summary>
        /// All schemes in DisplayOrder, which decides which scheme wins when more than one belongs
        /// to the same group.
        /// </summary>
        private List<IDelinquencyScheme> Schemes { get; set; }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public SchemeList()
        {
            Schemes = new List<IDelinquencyScheme>();
        }

        /// <summary>
        /// This method will retrieve all <seealso cref="IDelinquencyScheme "/>  sorted by display order.
        /// </summary>
        public void Load()
        {
            IDelinquencySchemeCollection schemes = ServerApplication.NewComponent<IDelinquencySchemeCollection>();
            DBOperativeCollection filterItems = new DBOperativeCollection();
            DBOperativeCollection orderByItems = new DBOperativeCollection();
            orderByItems.Add(new IDOperativeByCommonID("Billing", "DelinquencyScheme.DisplayOrder", OrderByDirection.Ascending));

            // Load all the schemes
            schemes.Load(null, filterItems, orderByItems, true, true, MappingScope.Entire).Assert();

            // Populate the schemes list
            Schemes = schemes.Cast<IDelinquencyScheme>().ToList();
        }

        /// <summary>
        /// This method will retrieve the scheme to be used for an account/group combination.
        /// This will be first determined by the scheme result of the group, if the entry DOM has
        /// not been set. If the entry DOM has been set on the scheme, it will result the scheme based on 
        /// that formula instead.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency bean being processed.</param>
        /// <param name="delinquencyGroup">The group that the account has been assigned to.</param>
        /// <returns>A IDelinquencyScheme object.</returns>
        public IDelinquencyScheme GetScheme(AccountDelinquency accountDelinquency, IDelinquencyGroup delinquencyGroup)
        {
            Result result = Result.Success;

            IDelinquencyScheme delinquencyScheme = null;
            string groupCode = string.Empty;

            // A handler key above 1 means a formula returns a scheme code; otherwise the first
            // scheme of the group in DisplayOrder is used.
            if (delinquencyGroup.EntrySchemeFormula.HandlerKey > 1)
            {
                // This is to handle complex scheme logic
                result += ServerApplication.InvokeSpecificEvent<string>(delinquencyGroup.EntrySchemeFormula, out groupCode, new object[] { accountDelinquency.Account.AccountProxy });

                // The formula's answer is a scheme code, even though it is stored in groupCode. A
                // blank result leaves the scheme null and raises no error, so callers must allow a
                // null return.
                if (result.IsSuccess && groupCode != null && groupCode.Trim() != string.Empty)
                {
                    // This overload throws when the code is not found within the group, instead of
                    // adding to result.
                    delinquencyScheme = GetScheme(groupCode, delinquencyGroup);
                }
            }
            else
            {
                // Here is where we will generally find the right scheme for the group
                delinquencyScheme = Schemes.Find(x => x.Group.GroupKey == delinquencyGroup.GroupKey);

                if (delinquencyScheme == null)
                {
                    // groupCode is always empty on this path, so the message shows empty
                    // parentheses for the code.
                    result += new Result(this, -1L, ResultSeverity.Error, string.Format("GetScheme: Could not locate DelinquencyScheme for Account({0}) and BillType{1} with GroupCode({2})",
                    accountDelinquency.Account.AccountProxy.Number, accountDelinquency.BillType.BillType, groupCode));
                }
            }

            // Assert.
            result.Assert();

            return delinquencyScheme;
        }

        /// <summary>
        /// This method will retrieve the delinquency scheme object given the key.
        /// </summary>
        /// <param name="schemeKey">The key of the desired scheme.</param>
        /// <returns>The scheme object.</returns>
        public IDelinquencyScheme GetScheme(int schemeKey)
        {
            IDelinquencyScheme delinquencyScheme = Schemes.Find(x => x.SchemeKey == schemeKey);

            if (delinquencyScheme == null)
            {
                throw new ResultException(new Result(this, -1L, ResultSeverity.Error, string.Format("GetScheme: Could not locate DelinquencyScheme with DelinquencySchemeKey({0})",
                    schemeKey)));
            }

            return delinquencyScheme;
        }

        /// <summary>
        /// This method will retrieve the delinquency scheme object given the code and the group
        /// that it belongs to.
        /// </summary>
        /// <param name="schemeCode">The code of the desired scheme.</param>
        /// <param name="delinquencyGroup">The group that the scheme belongs to.</param>
        /// <returns>The scheme object.</returns>
        public IDelinquencyScheme GetScheme(string schemeCode, IDelinquencyGroup delinquencyGroup)
        {
            // The code match ignores case and is limited to the given group.
            IDelinquencyScheme delinquencyScheme = Schemes.Find(x => x.Code.ToUpper() == schemeCode.ToUpper() 
                && x.Group.GroupKey == delinquencyGroup.GroupKey);

            if (delinquencyScheme == null)
            {
                throw new ResultException(new Result(this, -1L, ResultSeverity.Error, string.Format("GetScheme: Could not locate DelinquencyScheme with SchemeCode({0})",
                    schemeCode)));
            }

            return delinquencyScheme;
        }
    }
}
