// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>Delinquency history rows and the notices of the milestones they entered.</summary>
    public class DelinquencyHistoryCollection : Component, IDelinquencyHistoryCollection
    {
        public DelinquencyHistoryCollection(IAccessUser user) : base(user)
        {
        }

        /// <summary>
        /// FROM and WHERE of the history rows (DH) matching the criteria that entered a milestone
        /// (DHTO) with notices (DQN) to send on entry.
        /// </summary>
        public string GetDelinquencyHistoryCorrespondenceQuery(string criteria)
        {
            return " FROM BILLING.DELINQUENCYHISTORY DH " +
                   " INNER JOIN BILLING.DELINQUENCYMILESTONE DHTO ON DHTO.MILESTONEKEY = DH.MILESTONEKEY " +
                   " INNER JOIN BILLING.DELINQUENCYMSNOTICE DQN ON DQN.MILESTONEKEY = DHTO.MILESTONEKEY AND DQN.PERFORMON = 'E' " +
                   " WHERE DH.RESOLVEDDATE IS NULL AND " + criteria;
        }
    }
}
