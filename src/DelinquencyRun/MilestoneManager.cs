using System;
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
    /// This class represents a collection of <seealso cref="IDelinquencyMilestone"/> objects.
    /// </summary>
    public class MilestoneManager
    {
        /// <summary>
        /// A list of <seealso cref="Milestone "/> objects.
        /// </summary>
        public List<Milestone> Milestones { get; protected set; }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public MilestoneManager()
        {
            Milestones = new List<Milestone>();
        }

        /// <summary>
        /// Loads the list of <seealso cref="IDelinquencyMilestone"/> objects.
        /// </summary>
        public void Load()
        {
            // Each proxy is wrapped in a Milestone holding a back reference to this manager, in
            // DisplayOrder.
            IDelinquencyMilestoneCollection milestones = ServerApplication.NewComponent<IDelinquencyMilestoneCollection>();
            DBOperativeCollection filterItems = new DBOperativeCollection();
            DBOperativeCollection orderByItems = new DBOperativeCollection();
            orderByItems.Add(new IDOperativeByCommonID("Billing", "DelinquencyMilestone.DisplayOrder", OrderByDirection.Ascending));

            // Load all the milestones
            milestones.Load(null, filterItems, orderByItems, true, true, MappingScope.Entire).Assert();

            // wrap milestones to contain extra information
            Milestones = new List<Milestone>(milestones.Cast<IDelinquencyMilestone>().Select(x => new Milestone(x, this)));
        }

        /// <summary>
        /// This method will retrieve the successor milestone for the account.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency bean being processed.</param>
        /// <param name="scheme">The scheme that the account has been assigned to.</param>
        /// <returns>The milestone persisting the successor milestone key.</returns>
        public Milestone GetSuccessorMilestone(AccountDelinquency accountDelinquency, IDelinquencyScheme scheme)
        {
            Result result = Result.Success;

            string milestoneCode = string.Empty;
            Milestone successorMilestone = null;

            // A handler key above 1 means a formula returns a milestone code; otherwise the first
            // milestone of the scheme in DisplayOrder is the entry point.
            if (scheme.EntryMilestoneFormula.HandlerKey > 1)
            {
                // This is to handle complex milestone entry logic
                result += ServerApplication.InvokeSpecificEvent<string>(scheme.EntryMilestoneFormula, out milestoneCode, new object[] { accountDelinquency.Account.AccountProxy });

                if (result.IsSuccess && milestoneCode != null && milestoneCode.Trim() != string.Empty)
                {
                    successorMilestone = GetMilestone(milestoneCode, scheme);
                }
            }
            else
            {
                // Here is where we will generally find the right milestone for the scheme
                successorMilestone = Milestones.Find(x => x.MilestoneProxy.Scheme.SchemeKey == scheme.SchemeKey);
            }

            // Unlike group and scheme lookup, a blank formula result is an error here, so this
            // method never returns null.
            if (successorMilestone == null)
            {
                result += new Result(this, -1L, ResultSeverity.Error, string.Format("GetSuccessorMilestone: Could not locate milestone for SchemeCode({0})",
                scheme.Code));
            }

            // Throws if the formula call failed or nothing was found.
            result.Assert();

            return successorMilestone;
        }

        /// <summary>
        /// This method will retrieve the milestone object given the key.
        /// </summary>
        /// <param name="milestoneKey">The key of the desired milestone.</param>
        /// <returns>The milestone object.</returns>
        public Milestone GetMilestone(int milestoneKey)
        {
            Milestone delinquencyMilestone = Milestones.Find(x => x.MilestoneProxy.MilestoneKey == milestoneKey);

            if (delinquencyMilestone == null)
            {
                throw new ResultException(new Result(this, -1L, ResultSeverity.Error, string.Format("GetMilestone: Could not locate milestone with MilestoneKey({0})",
                    milestoneKey)));
            }

            return delinquencyMilestone;
        }

        /// <summary>
        /// This method will retrieve the delinquency milestone object given the code and the scheme
        /// that it belongs to.
        /// </summary>
        /// <param name="milestoneCode">The code of the desired milestone.</param>
        /// <param name="scheme">The scheme that the milestone belongs to.</param>
        /// <returns>The milestone object.</returns>
        public Milestone GetMilestone(string milestoneCode, IDelinquencyScheme scheme)
        {
            // Unlike the group and scheme lookups, this code match is case-sensitive.
            Milestone delinquencyMilestone = Milestones.Find(x => x.MilestoneProxy.Code == milestoneCode
                && x.MilestoneProxy.Scheme.SchemeKey == scheme.SchemeKey);

            if (delinquencyMilestone == null)
            {
                throw new ResultException(new Result(this, -1L, ResultSeverity.Error, string.Format("GetMilestone: Could not locate milestone with MilestoneCode({0})",
                    milestoneCode)));
            }

            return delinquencyMilestone;
        }
    }
}
