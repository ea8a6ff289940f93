/*
 * Holds one billing account's in-memory state for a delinquency run and writes its flags back to
 * BILLING.ACCOUNT. The account record is loaded lazily through AccountProxy, and that record
 * drives the exemption and parcel checks. The update methods build one parameterised UPDATE per
 * call and time it under the shared "UpdateAccount" log key; AccessUser must be set first because
 * its UserName fills @MODBY. SaveState takes a snapshot of the collections and lien keys of every
 * delinquency period, and RestoreState writes them back by list position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Property;
using Welririx.Resources;
using Welririx.Resources.RateTable;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.Common
{
    public class Account
    {
        #region Private Variables
        private readonly Int32 _accountKey;
        /// <summary>
        /// Cache for AccountProxy; it stays null until a load succeeds, so every later read retries
        /// the load.
        /// </summary>
        private IAccount _account;
        /// <summary>
        /// Readonly only for the reference; callers add and remove periods through
        /// AccountDelinquencys, and the snapshot pairs entries by their order here.
        /// </summary>
        private readonly IList<AccountDelinquency> _accountDelinquencys;
        private IList<Int64> _lineItemKeys;
        private readonly IList<ICalculationDetailCollection> _calculationDetails;
        private IList<Int32> _correspondenceProcessSetupKeys;
        #endregion

        #region Constructor
        public Account(Int32 accountKey)
        {
            _accountKey = accountKey;
            _accountDelinquencys = new List<AccountDelinquency>();
            _calculationDetails = new List<ICalculationDetailCollection>();
            CollectionsStatus = string.Empty;
            _lineItemKeys = new List<Int64>();
        }
        #endregion
        #region Public Properties

        public Int32 AccountKey
        {
            get { return _accountKey; }
        }

        public IAccessUser AccessUser { get; set; }

        public IList<AccountDelinquency> AccountDelinquencys
        {
            get { return _accountDelinquencys; }
        }

        public IAccount AccountProxy
        {
            get
            {
                // On a failed or empty load nothing is cached, the reason is logged and null is
                // returned.
                if (_account == null)
                {
                    var account = ServerApplication.NewComponent<IAccount>(AccessUser);
                if (account != null)
                {
                    account.AccountKey = AccountKey;
                    var result = account.LoadByKey();
                    if (result.IsSuccess && !result.IsNoDataFound)
                    {
                        _account = account;
                    }
                    else
                    {
                        ProcessLog.Publish("DelinqucyRun:AccountProxy","No Account record found for the given=" + AccountKey);
                    }
                }
                else
                {
                    ProcessLog.Publish("DelinqucyRun:AccountProxy","Account object is null in AccountProxy property");
                }
                }
                return _account;
            }
            set { _account = value; }
        }

        public IList<Int64> LineItemKeys
        {
            get { return _lineItemKeys; }
            set { _lineItemKeys = value; }
        }

        public String CollectionsStatus { get; set; }
        public Boolean IsEligibleForNotice { get; set; }
        public IList<Int32> CorrespondenceProcessSetupKeys
        {
            get
            {
                // Created on first read and there is no setter, so callers always add into the
                // same list.
                if (_correspondenceProcessSetupKeys == null)
                {
                    _correspondenceProcessSetupKeys = new List<Int32>();
                }
                return _correspondenceProcessSetupKeys;
            }
        }
        public Boolean IsOneoffPenaltyEligible { get; set; }
        public IList<ICalculationDetailCollection> CalculationDetails
        {
            // The list is created in the constructor, so items added through this property persist
            // on the account.
            get { return _calculationDetails ?? new List<ICalculationDetailCollection>(); }
        }

        public Boolean IsParcelBasedAccount
        {
            // A parcel key above 1 counts as a real parcel, following the "> 1 means present" key
            // convention in the SQL below.
            get { return AccountProxy.Parcel.ParcelKey > 1; }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// This method will updates the DelinquencyFlags
        /// </summary>
        public Result UpdateAccountDelinquencyFlags()
        {
            DelinquencyContext.TimeLogger.StartLog("UpdateAccount");
            // DateTime.Now is read once per call, so every column changed by this statement gets
            // the same timestamp.
            var param = new DBParameterCollection
                            {
                                new DBParameter("@ACCOUNTKEY", AccountKey, DbType.Int32),
                                new DBParameter("@MODDTTM", DateTime.Now, DbType.DateTime),
                                new DBParameter("@MODBY", AccessUser.UserName)
                            };
            var strQuery = new StringBuilder("UPDATE BILLING.ACCOUNT SET ");
            // Recomputes the delinquency, collections and lien flags from the account's current
            // ACCOUNTDELINQUENCY rows, so those rows must already be saved.
            strQuery.Append(GetDelinquencyFlagUpdateQuery());
            strQuery.Append(" WHERE ACCOUNTKEY=@ACCOUNTKEY ");
            var result = DatabaseOperations.ExecuteNonSelectQuery(strQuery.ToString(), param, AccessUser);
            DelinquencyContext.TimeLogger.StopLog("UpdateAccount");
            return result;
        }


        /// <summary>
        /// Updates the Account flags for the milestone for corresponding AccountKey
        /// </summary>
        public Result UpdateAccountForMilestone(Milestone milestone, Boolean isCollections, Boolean isLiens, Boolean isEntry)
        {
            DelinquencyContext.TimeLogger.StartLog("UpdateAccount");
            var param = new DBParameterCollection
                            {
                                new DBParameter("@ACCOUNTKEY", AccountKey, DbType.Int32),
                                new DBParameter("@MODDTTM", DateTime.Now, DbType.DateTime),
                                new DBParameter("@MODBY", AccessUser.UserName)
                            };

            var strQuery = new StringBuilder("UPDATE BILLING.ACCOUNT SET ");
            // Only an entry call recomputes the three derived flags; other calls just stamp MODBY
            // and MODDTTM. Each text path ends without a trailing comma, which is why the optional
            // clauses below start with one.
            strQuery.Append(isEntry ? GetDelinquencyFlagUpdateQuery() : " MODBY=@MODBY, MODDTTM = @MODDTTM");
            // The flag becomes 'Y' when the milestone is collections-eligible and the account is
            // not exempt. Otherwise it becomes 'N' only when isCollections is true, and if neither
            // holds the column is left unchanged.
            if(milestone.MilestoneProxy.IsCollectionsEligible && !AccountProxy.IsExemptFromCollections)
            {
                strQuery.Append(",COLLECTIONSELIGIBLEFLAG='Y'");
            }
            else if (isCollections)
            {
                strQuery.Append(",COLLECTIONSELIGIBLEFLAG='N'");
            }

            // Lien eligibility also needs an identity key of 1 or less. For example, an eligible,
            // non-exempt milestone on an account with identity key 5 falls through, and with
            // isLiens false LIENELIGIBLEFLAG is left untouched.
            if (milestone.MilestoneProxy.IsLienEligible && !AccountProxy.IsExemptFromLien && AccountProxy.Identity.IdentityKey <= 1)
            {
                strQuery.Append(",LIENELIGIBLEFLAG='Y' ");
            }
            else if (isLiens)
            {
                strQuery.Append(",LIENELIGIBLEFLAG='N'");
            }
            // The WHERE clause is appended last, after any optional column assignments.
            strQuery.Append(" WHERE ACCOUNTKEY=@ACCOUNTKEY ");
            var result = DatabaseOperations.ExecuteNonSelectQuery(strQuery.ToString(), param, AccessUser);
            DelinquencyContext.TimeLogger.StopLog("UpdateAccount");
            return result;
        }

        /// <summary>
        /// GetDelinquencyFlagUpdateQuery
        /// </summary>
        private String GetDelinquencyFlagUpdateQuery()
        {
            // Each flag is 'Y' if any delinquency row for the account has the matching key above
            // 1. For example, a single row with BILLTYPEKEY 3, COLLECTIONSKEY 1 and both lien keys
            // 0 gives DELINQUENCYFLAG 'Y', COLLECTIONSFLAG 'N' and LIENFLAG 'N'. The fragment
            // starts with MODBY and MODDTTM and ends after LIENFLAG with no trailing comma.
            var strQuery = new StringBuilder();
            strQuery.Append(" MODBY=@MODBY, MODDTTM = @MODDTTM,");
            strQuery.Append("DELINQUENCYFLAG = CASE WHEN EXISTS(SELECT 1 FROM BILLING.ACCOUNTDELINQUENCY WHERE BILLING.ACCOUNTDELINQUENCY.ACCOUNTKEY=@ACCOUNTKEY AND BILLTYPEKEY > 1) THEN 'Y' ELSE 'N' END,  ");
            strQuery.Append("COLLECTIONSFLAG = CASE WHEN EXISTS(SELECT 1 FROM BILLING.ACCOUNTDELINQUENCY WHERE BILLING.ACCOUNTDELINQUENCY.ACCOUNTKEY=@ACCOUNTKEY AND COLLECTIONSKEY > 1) THEN 'Y' ELSE 'N' END,  ");
            strQuery.Append("LIENFLAG = CASE WHEN EXISTS(SELECT 1 FROM BILLING.ACCOUNTDELINQUENCY WHERE BILLING.ACCOUNTDELINQUENCY.ACCOUNTKEY=@ACCOUNTKEY AND ( ADDRESSLIENKEY > 1 OR PARCELLIENKEY > 1 )) THEN 'Y' ELSE 'N' END ");
            return strQuery.ToString();
        }

        /// <summary>
        /// Copy line item keys
        /// </summary>
        public void CopyLineItemKeys(IList<Int64> lineItemKeys)
        {
            // A null source is ignored. Otherwise the keys are appended to the current list
            // without removing duplicates, so calling this twice with the same keys stores them
            // twice.
            if (lineItemKeys == null)
            {
                return;
            }
            foreach (var t in lineItemKeys)
            {
                LineItemKeys.Add(t);
            }
        }

        #endregion
        #region State and Rollback

        /// <summary>
        /// Holds the latest snapshot; each SaveState replaces it, and RestoreState leaves it in
        /// place so the same snapshot can be restored more than once.
        /// </summary>
        private AccountClone Clone { get; set; }

        public void SaveState()
        {
            Clone = new AccountClone(this);
        }

        public void RestoreState()
        {
            // If SaveState was never called, this does nothing.
            if (Clone != null)
                Clone.RestoreOriginalAccount(this);
            
        }

        private class AccountClone
        {
            #region Account Delinquency Clone to Keep track of Delinquencies for the account

            /// <summary>
            /// One entry per delinquency period, in the account's list order at the time of the
            /// snapshot.
            /// </summary>
            private List<AccountDelinquencyClone> accountDelinquencyKeys { get; set; }
            #endregion

            #region Secondary Clone Generator
            public AccountClone(Account account)
            {
                accountDelinquencyKeys = new List<AccountDelinquencyClone>();
                foreach (AccountDelinquency delinquencyPeriod in account.AccountDelinquencys)
                {
                    accountDelinquencyKeys.Add(new AccountDelinquencyClone(delinquencyPeriod));
                }
            }
            #endregion

            #region  Restore Method to Restore to Original State
            public void RestoreOriginalAccount(Account account)
            {
                // Periods are matched by position, not by key. The account's list must not have
                // grown since SaveState, because the index would then run past the snapshot, and
                // any reordering would restore keys onto the wrong periods.
                int i = 0;
                foreach (AccountDelinquency accountDelinquencyPeriod in account.AccountDelinquencys)
                {
                    accountDelinquencyKeys[i].RestoreOriginalAccountDelinquency(accountDelinquencyPeriod);
                    i++;
                }
            }
            #endregion
        }
        /// <summary>
        /// AccountDelinquencyClone Class to Keep Track od Status changes with respect to Delinquencies
        /// </summary>
        private class AccountDelinquencyClone
        {
            /// <summary>
            /// Only these four keys are captured, so any other change made to a period after
            /// SaveState survives a restore.
            /// </summary>
            private int AccountDelinquencyKey { get; set; }
            private int CollectionsKey { get; set; }
            private int AddressLienKey { get; set; }
            private int ParcelLienKey { get; set; }
            public AccountDelinquencyClone(AccountDelinquency accountDelinquency)
            {
                AccountDelinquencyKey = accountDelinquency.AccountDelinquencyKey;
                CollectionsKey = accountDelinquency.CollectionsKey;
                AddressLienKey = accountDelinquency.AddressLienKey;
                ParcelLienKey = accountDelinquency.ParcelLienKey;
            }
            public void RestoreOriginalAccountDelinquency(AccountDelinquency accountDelinquency)
            {
                // The period's State is set to AccountDelinqPeriodSelect in addition to restoring
                // the keys.
                accountDelinquency.State = DelinquencyMSEntryReason.AccountDelinqPeriodSelect;
                accountDelinquency.AccountDelinquencyKey = AccountDelinquencyKey;
                accountDelinquency.CollectionsKey = CollectionsKey;
                accountDelinquency.AddressLienKey = AddressLienKey;
                accountDelinquency.ParcelLienKey = ParcelLienKey;
            }
        }
        #endregion
    }
}
