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
        /// FROM and WHERE of the history rows (DH) matching the criteria, each with the milestones
        /// (DHTO) whose notices (DQN) it sends and the action type they are sent on: a row that
        /// enters a milestone sends its entry notices (E) and, where it left an earlier milestone
        /// (the account's previous row of the same delinquency), that milestone's notices on
        /// advance (A; a transfer and a re-entry leave as advanced) or decrement (D); a resolving
        /// row sends the notices on resolve (R, F) of the milestone it left.
        /// </summary>
        public string GetDelinquencyHistoryCorrespondenceQuery(string criteria)
        {
            return " FROM BILLING.DELINQUENCYHISTORY DH INNER JOIN (" +
                   " SELECT DELINQUENCYHISTORYKEY, MILESTONEKEY, CASE WHEN RESOLVEDDATE IS NULL THEN 'E' ELSE MILESTONEENTRYREASON END AS PERFORMON FROM BILLING.DELINQUENCYHISTORY" +
                   " UNION ALL SELECT H.DELINQUENCYHISTORYKEY, P.MILESTONEKEY, CASE WHEN H.MILESTONEENTRYREASON = 'D' THEN 'D' ELSE 'A' END FROM BILLING.DELINQUENCYHISTORY H" +
                   " INNER JOIN BILLING.DELINQUENCYHISTORY P ON P.DELINQUENCYHISTORYKEY = (SELECT MAX(L.DELINQUENCYHISTORYKEY) FROM BILLING.DELINQUENCYHISTORY L" +
                   " WHERE L.ACCOUNTKEY = H.ACCOUNTKEY AND L.BILLTYPEKEY = H.BILLTYPEKEY AND L.COLLECTIONSKEY = H.COLLECTIONSKEY AND L.ADDRESSLIENKEY = H.ADDRESSLIENKEY" +
                   " AND L.PARCELLIENKEY = H.PARCELLIENKEY AND L.DELINQUENCYHISTORYKEY < H.DELINQUENCYHISTORYKEY)" +
                   " WHERE H.RESOLVEDDATE IS NULL AND H.MILESTONEENTRYREASON IN ('E', 'D', 'T')) DHTO ON DHTO.DELINQUENCYHISTORYKEY = DH.DELINQUENCYHISTORYKEY" +
                   " INNER JOIN BILLING.DELINQUENCYMSNOTICE DQN ON DQN.MILESTONEKEY = DHTO.MILESTONEKEY AND DQN.PERFORMON = DHTO.PERFORMON" +
                   " WHERE " + criteria;
        }
    }
}
