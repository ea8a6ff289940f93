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
    /// Holds every delinquency group in DisplayOrder and places accounts into groups for a given
    /// setup.
    /// </summary>
    public class GroupList
    {
        /// <summary>
        /// A list of <seealso cref="IDelinquencyGroup"/> objects.
        /// </summary>
        public List<IDelinquencyGroup> Groups { get; protected set; }

        public GroupList()
        {
            Groups = new List<IDelinquencyGroup>();
        }

        /// <summary>
        /// Loads the list of <seealso cref="IDelinquencyGroup"/> objects.
        /// </summary>
        public void Load()
        {
            IDelinquencyGroupCollection groups = ServerApplication.NewComponent<IDelinquencyGroupCollection>();
            DBOperativeCollection filterItems = new DBOperativeCollection();
            DBOperativeCollection orderByItems = new DBOperativeCollection();
            orderByItems.Add(new IDOperativeByCommonID("Billing", "DelinquencyGroup.DisplayOrder", OrderByDirection.Ascending));

            // Load the delinquency groups
            groups.Load(null, filterItems, orderByItems, true, true, MappingScope.Entire).Assert();

            // Populate groups list
            Groups = groups.Cast<IDelinquencyGroup>().ToList();
        }

        /// <summary>
        /// Retrieve the DelinquencyGroup object for the given Account/Setup combination.
        /// The object usually returned is the group was assigned result of the given setup.
        /// </summary>
        /// <param name="accountDelinquency">The AccountDelinquency bean object.</param>
        /// <param name="delinquencySetup">The DelinquencySetup object.</param>
        /// <returns>The DelinquencyGroup object or null if the account is not to be processed.</returns>
        public IDelinquencyGroup GetGroup(AccountDelinquency accountDelinquency, IDelinquencySetup delinquencySetup)
        {
            Result result = Result.Success;

            IDelinquencyGroup delinquencyGroup = null;
            string groupCode = string.Empty;

            // A handler key above 1 means a formula chooses the group code; otherwise the first
            // group of the setup in DisplayOrder is used.
            if (delinquencySetup.EntryGroupFormula.HandlerKey > 1)
            {
                // This is possibly to handle complex group entry logic
                result += ServerApplication.InvokeSpecificEvent<string>(delinquencySetup.EntryGroupFormula, out groupCode, new object[] { accountDelinquency.Account.AccountProxy });

                // A null or blank code from the formula is not an error. The group stays null, and
                // the account is logged and skipped below.
                if (result.IsSuccess && groupCode != null && groupCode.Trim() != string.Empty)
                {
                    // The code match ignores case, and only groups belonging to the given setup
                    // count.
                    delinquencyGroup = Groups.Find(x => x.Code.ToUpper() == groupCode.ToUpper()
                        && x.DelinquencySetup.DelinquencySetupKey == delinquencySetup.DelinquencySetupKey);

                    if (delinquencyGroup == null)
                    {
                        result += new Result(this, -1L, ResultSeverity.Error, string.Format("GetGroup: Could not locate DelinquencyGroup for Account({0}) and BillType({1}) with GroupCode({2})",
                        accountDelinquency.Account.AccountProxy.Number, accountDelinquency.BillType.BillType, groupCode));
                    }
                }
            }
            else
            {
                // Here is where we will generally find the right group for the setup
                delinquencyGroup = Groups.Find(x => x.DelinquencySetup.DelinquencySetupKey == delinquencySetup.DelinquencySetupKey);
            }

            // fail if anything went wrong
            result.Assert();

            // check to see if group was found and whether the account's balance falls into the group's range
            if (delinquencyGroup != null)
            {
                // A balance exactly equal to MinimumEntryAmount qualifies; only smaller balances
                // are turned away.
                if (accountDelinquency.ComparisonBalance < delinquencyGroup.MinimumEntryAmount)
                {
                    // the account doesn't reach the minimum amount for the given group, therefore we will remove group from list and 
                    // return to let the rest of the logic handle the skipping of the account
                    ProcessLog.Publish("GroupList", string.Format("GetGroup: Account#{0} did not qualify for minimum entry balance for group {1}.",
                    accountDelinquency.Account.AccountProxy.Number, delinquencyGroup.Code));
                    
                    // A null return tells the caller to skip the account; no error is raised.
                    delinquencyGroup = null;
                }
            }
            else
            {
                // This should not have happened theoretically, because we are governed by the setups that are assigned to the bill type.
                // It is meant as a safeguard from bad configuration. 
                ProcessLog.Publish("GroupList", string.Format("GetGroup: Could not locate a Delinquency Group for Account({0}) and BillType({1}). Account will be skipped.",
                accountDelinquency.Account.AccountProxy.Number, accountDelinquency.BillType.BillType));
            }

            return delinquencyGroup;
        }

        /// <summary>
        /// Retrieve the DelinquencyGroup object for the given group key.
        /// </summary>
        /// <param name="groupKey">The key of the desired group.</param>
        /// <returns>The DelinquencyGroup object.</returns>
        public IDelinquencyGroup GetGroup(int groupKey)
        {
            // Unlike the account lookup, a miss here throws instead of returning null.
            IDelinquencyGroup delinquencyGroup = Groups.Find(x => x.GroupKey == groupKey);

            if (delinquencyGroup == null)
            {
                throw new ResultException(new Result(this, -1L, ResultSeverity.Error, string.Format("GetGroup: Could not locate DelinquencyGroup with DelinquencyGroupKey({0})",
                    groupKey)));
            }

            return delinquencyGroup;
        }

        /// <summary>
        /// Retrieve the DelinquencyGroup object for the given group code and, if provided, setup.
        /// </summary>
        /// <param name="groupCode">The code of the desired group.</param>
        /// <param name="delinquencySetup">The DelinquencySetup object.</param>
        /// <returns>The DelinquencyGroup object.</returns>
        public IDelinquencyGroup GetGroup(string groupCode, IDelinquencySetup delinquencySetup)
        {
            // A null setup widens the search to every setup, and the first match in DisplayOrder
            // wins. A null groupCode throws at ToUpper.
            IDelinquencyGroup delinquencyGroup = Groups.Find(x => x.Code.ToUpper() == groupCode.ToUpper() 
                && (delinquencySetup == null || x.DelinquencySetup.DelinquencySetupKey == delinquencySetup.DelinquencySetupKey));

            if (delinquencyGroup == null)
            {
                throw new ResultException(new Result(this, -1L, ResultSeverity.Error, string.Format("GetGroup: Could not locate DelinquencyGroup with GroupCode({0})",
                    groupCode)));
            }

            return delinquencyGroup;
        }
    }
}
