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
    /// <summary>A delinquency history row (BILLING.DELINQUENCYHISTORY).</summary>
    public class DelinquencyHistory : Component, IDelinquencyHistory
    {
        public DelinquencyHistory(IAccessUser user) : base(user)
        {
            Milestone = new DelinquencyMilestone(user) { MilestoneKey = 1 };
            Collections = new Collections(user) { CollectionsKey = 1 };
            AddressLien = new AddressLien(user) { LienKey = 1 };
            ParcelLien = new ParcelLien(user) { LienKey = 1 };
        }

        public int DelinquencyHistoryKey { get; set; }
        public int AccountKey { get; private set; }
        public IDelinquencyMilestone Milestone { get; private set; }
        public DateTime DelinquencyEntryDate { get; private set; }
        public decimal DelinquencyEntryAmount { get; private set; }
        public ICollections Collections { get; private set; }
        public Welririx.Property.IAddressLien AddressLien { get; private set; }
        public Welririx.Property.IParcelLien ParcelLien { get; private set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.DELINQUENCYHISTORY WHERE DELINQUENCYHISTORYKEY = @Key", P("Key", DelinquencyHistoryKey));
            if (row == null)
                return Result.NoDataFound;
            var milestone = new DelinquencyMilestone(UserInfo) { MilestoneKey = Math.Max(1, Converter.CastToInt(row["MILESTONEKEY"])) };
            if (milestone.MilestoneKey > 1) milestone.LoadByKey();
            Milestone = milestone;
            AccountKey = Converter.CastToInt(row["ACCOUNTKEY"]);
            DelinquencyEntryDate = Converter.CastToDateTime(row["DELINQUENCYENTRYDATE"]);
            DelinquencyEntryAmount = Converter.ConvertToDecimal(row["DELINQUENCYENTRYAMOUNT"]);
            Collections.CollectionsKey = Math.Max(1, Converter.CastToInt(row["COLLECTIONSKEY"]));
            AddressLien.LienKey = Math.Max(1, Converter.CastToInt(row["ADDRESSLIENKEY"]));
            ParcelLien.LienKey = Math.Max(1, Converter.CastToInt(row["PARCELLIENKEY"]));
            return Result.Success;
        }

        /// <summary>
        /// The history row that a run record names for a payment reversal, loaded: none for a key
        /// of 1 or less, an error naming the run where the row does not exist.
        /// </summary>
        public static Result LoadForRun(IAccessUser user, object key, string run, out DelinquencyHistory history)
        {
            history = Converter.CastToInt(key) > 1 ? new DelinquencyHistory(user) { DelinquencyHistoryKey = Converter.CastToInt(key) } : null;
            if (history != null && history.LoadByKey().IsNoDataFound)
                return new Result(history, 2, ResultSeverity.Error, "Delinquency history " + key + " of " + run + " does not exist");
            return Result.Success;
        }
    }
}
