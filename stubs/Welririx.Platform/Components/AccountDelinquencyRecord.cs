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
    /// <summary>An account's delinquency record (BILLING.ACCOUNTDELINQUENCY) and the records it points to.</summary>
    public class AccountDelinquencyRecord : Component, IAccountDelinquency
    {
        private DataRow _row;

        public AccountDelinquencyRecord(IAccessUser user) : base(user)
        {
            AccountDelinquencyKey = 1;
        }

        public int AccountDelinquencyKey { get; set; }
        public bool IsLoaded { get { return _row != null; } }
        public IAccount Account { get; private set; }
        public ICollections Collections { get; private set; }
        public Welririx.Property.IAddressLien AddressLien { get; private set; }
        public Welririx.Property.IParcelLien ParcelLien { get; private set; }
        public IBillType BillType { get; private set; }
        public bool IsInHold { get; private set; }
        public DateTime MilestoneEntryDate { get; private set; }
        public DateTime DelinquencyEntryDate { get; private set; }
        public decimal DelinquencyEntryAmount { get; private set; }
        public int ExtensionDays { get; private set; }
        public IDelinquencyMilestone Milestone { get; private set; }
        public DateTime MilestoneDueDate { get; private set; }
        public string Level { get; private set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.ACCOUNTDELINQUENCY WHERE ACCOUNTDELINQUENCYKEY = @Key", P("Key", AccountDelinquencyKey));
            if (row == null)
                return Result.NoDataFound;
            Fill(row);
            return Result.Success;
        }

        internal void Fill(DataRow row)
        {
            _row = row;
            AccountDelinquencyKey = Converter.CastToInt(row["ACCOUNTDELINQUENCYKEY"]);
            Account = new Account(UserInfo) { AccountKey = Converter.CastToInt(row["ACCOUNTKEY"]) };
            Account.LoadByKey();
            Collections = new Collections(UserInfo) { CollectionsKey = Key(row["COLLECTIONSKEY"]) };
            AddressLien = new AddressLien(UserInfo) { LienKey = Key(row["ADDRESSLIENKEY"]) };
            ParcelLien = new ParcelLien(UserInfo) { LienKey = Key(row["PARCELLIENKEY"]) };
            if (Collections.CollectionsKey > 1) Collections.LoadByKey();
            if (AddressLien.LienKey > 1) AddressLien.LoadByKey();
            if (ParcelLien.LienKey > 1) ParcelLien.LoadByKey();
            BillType = new BillType(UserInfo) { BillTypeKey = Key(row["BILLTYPEKEY"]) };
            IsInHold = Converter.StringToBoolean(row["HOLDFLAG"]);
            MilestoneEntryDate = Converter.CastToDateTime(row["MILESTONEENTRYDATE"]);
            DelinquencyEntryDate = Converter.CastToDateTime(row["DELINQUENCYENTRYDATE"]);
            DelinquencyEntryAmount = Converter.ConvertToDecimal(row["DELINQUENCYENTRYAMOUNT"]);
            ExtensionDays = Converter.CastToInt(row["EXTENSION"]);
            var milestone = new DelinquencyMilestone(UserInfo) { MilestoneKey = Key(row["MILESTONEKEY"]) };
            if (milestone.MilestoneKey > 1) milestone.LoadByKey();
            Milestone = milestone;
            MilestoneDueDate = Converter.CastToDateTime(row["MILESTONEDUEDATE"]);
            Level = Converter.CastToString(row["DELINQUENCYLEVEL"]);
        }

        private static int Key(object value)
        {
            return Math.Max(1, Converter.CastToInt(value));
        }

        /// <summary>The balance the record stands for: its collections, its liens, or its bill type's delinquent bills.</summary>
        public Result GetDelinquentBalance(DateTime asOf, ref decimal balance)
        {
            if (!IsLoaded)
                return new Result(this, 1, ResultSeverity.Error, "Delinquency record " + AccountDelinquencyKey + " is not loaded");
            if (Collections.CollectionsKey > 1)
                return Account.GetAccountCollectionsBalance(Account.AccountKey, Collections.CollectionsKey, out balance);
            if (AddressLien.LienKey > 1 || ParcelLien.LienKey > 1)
            {
                decimal address = 0, parcel = 0;
                var result = Result.Success;
                if (AddressLien.LienKey > 1) result += Account.GetAccountAddressLienBalance(Account.AccountKey, AddressLien.LienKey, ref address);
                if (ParcelLien.LienKey > 1) result += Account.GetAccountParcelLienBalance(Account.AccountKey, ParcelLien.LienKey, ref parcel);
                balance = address + parcel;
                return result;
            }
            balance = new AccountBalance(UserInfo, asOf).GetDelinquentBalance(Account.AccountKey, BillType.BillTypeKey);
            return Result.Success;
        }

        /// <summary>The aging blocks are read by formulas only; none are set up, so there is nothing to compute.</summary>
        public Result SetAgingBlocksBalances()
        {
            return Result.Success;
        }
    }
}
