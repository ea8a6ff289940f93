/*
 * Builds the list of delinquency actions for one milestone from the eight setup collections on its
 * proxy, sorts it by display order, and runs it against an account delinquency. LoadActionList
 * must run before any other member, because Actions stays null until then. Both public invoke
 * methods feed the shared protected loop. That loop folds each action's Result into one running
 * result and stops at the first failure. InvokeActionsByType first narrows the list to actions
 * whose PerformOn matches.
 */
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{ 
   /// <summary>
    /// This class handles the force actions and exposes an iterator for this list
    /// </summary>
    public class DelinquencyActionManager
    {
        /// <summary>
        /// The main list containing the actions
        /// </summary>
        public List<DelinquencyActionBase> Actions { get; protected set; }

        public void LoadActionList(Milestone parentMilestone)
        {
            // A fresh list replaces any earlier one, so reloading for another milestone also drops
            // actions added through AddAction.
            Actions = new List<DelinquencyActionBase>();
            // Each setup entry becomes one action wrapper. The order of these loops only matters
            // for ties, because the list is sorted afterwards.
            foreach (IDelinquencyMSOneoffCharge octItem in parentMilestone.MilestoneProxy.DelinquencyMSOneoffCharges)
            {
                Actions.Add(new DelinquencyOneOffCharge(parentMilestone, octItem));
            }
            foreach (IDelinquencyMSOneoffPenalty oopItem in parentMilestone.MilestoneProxy.DelinquencyMSOneoffPenalties)
            {
                Actions.Add(new DelinquencyOneOffPenalty(parentMilestone, oopItem));
            }
            foreach (IDelinquencyMSAlert alertItem in parentMilestone.MilestoneProxy.DelinquencyMSAlerts)
            {
                Actions.Add(new DelinquencyAlert(parentMilestone, alertItem));
            }
            foreach (IDelinquencyMSCreditRate creditItem in parentMilestone.MilestoneProxy.DelinquencyMSCreditRates)
            {
                Actions.Add(new DelinquencyCreditRating(parentMilestone, creditItem));
            }
            foreach (IDelinquencyMSDeposit depItem in parentMilestone.MilestoneProxy.DelinquencyMSDepoists)
            {
                Actions.Add(new DelinquencyDepositDemand(parentMilestone, depItem));
            }
            foreach (IDelinquencyMSLog logItem in parentMilestone.MilestoneProxy.DelinquencyMSLogs)
            {
                Actions.Add(new DelinquencyLog(parentMilestone, logItem));
            }
            foreach (IDelinquencyMSNotice noticeItem in parentMilestone.MilestoneProxy.DelinquencyMSNotices)
            {
                Actions.Add(new DelinquencyNotice(parentMilestone, noticeItem));
            }
            foreach (IDelinquencyMSServiceRequest srItem in parentMilestone.MilestoneProxy.DelinquencyMSServiceRequests)
            {
                Actions.Add(new DelinquencyServiceRequest(parentMilestone,srItem));
            }

            // List.Sort is not stable, so actions with equal DisplayOrder may run in either order,
            // whichever loop added them. Example: display orders 3, 1, 2 run as 1, 2, 3.
            Actions.Sort((x, y) => x.DisplayOrder.CompareTo(y.DisplayOrder));
        }

        /// <summary>
        /// Add individual action
        /// </summary>
        /// <param name="action"></param>
        public void AddAction(DelinquencyActionBase action)
        {
            // The action is appended after sorting and the list is not sorted again, so it runs
            // after the loaded actions whatever its DisplayOrder.
            Actions.Add(action);
        }

        /// <summary>
        /// Unloads this manager of all its actions
        /// </summary>
        public void Clear()
        {
            Actions.Clear();
        }

        /// <summary>
        /// Invoke the sets of actions one by one
        /// </summary>
        /// <returns></returns>
        public Result InvokeActions(AccountDelinquency accountDelinquency)
        {
            return InvokeActions(Actions, accountDelinquency);
        }

        /// <summary>
        /// Invoke the given action
        /// </summary>
        /// <returns></returns>
        public Result InvokeActionsByType(PerformDMSActionType actionType, AccountDelinquency accountDelinquency)
        {
            // FindAll keeps list order, so the chosen actions still run in display order. If no
            // action matches, the list is empty and the call returns success.
            List<DelinquencyActionBase> returnedActions = Actions.FindAll(action => action.PerformOn == actionType);
            return InvokeActions(returnedActions, accountDelinquency);
        }

        protected Result InvokeActions(List<DelinquencyActionBase> actions, AccountDelinquency accountDelinquency)
        {
            // An empty list returns this starting success unchanged.
            Result overAllResult = Result.Success;

            foreach (var action in actions)
            {
                //invoke the action
                overAllResult += action.Invoke(accountDelinquency);

                //if the result is not success break and return the error                
                if (!overAllResult.IsSuccess)
                    break;
            }

            return overAllResult;
        }
    }
}
