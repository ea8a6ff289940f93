// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A billing account (BILLING.ACCOUNT). Its credits are the unapplied amounts of its account
    /// transactions (BILLING.ACCTTRAN.UNAPPLIEDAMT).
    /// </summary>
    public class Account : Component, IAccount
    {
        public Account(IAccessUser user) : base(user)
        {
            Parcel = new ParcelReference();
            Address = new AddressReference();
            Identity = new IdentityReference();
            AccountContact = new AccountContactReference();
        }

        public ParcelReference Parcel { get; private set; }
        public AddressReference Address { get; private set; }
        public IdentityReference Identity { get; private set; }
        public AccountContactReference AccountContact { get; private set; }
        public bool IsExemptFromCollections { get; private set; }
        public bool IsExemptFromLien { get; private set; }

        public int AccountKey { get; set; }
        public string Number { get; set; }
        public AccountStatus Status { get; set; }
        public string DoNotSendBills { get; private set; }
        public bool HasFinalBill { get; set; }

        private IBillRunContext _billRunContext;

        /// <summary>The bill run and bill this account is billed in (the library's BillRunContext).</summary>
        public IBillRunContext BillRunContext
        {
            get { return _billRunContext ?? (_billRunContext = ServerApplication.NewComponent<IBillRunContext>(UserInfo)); }
        }

        /// <summary>The account's services (BILLING.ACCOUNTSERVICE).</summary>
        public IEnumerable<IAccountService> AccountServices
        {
            get
            {
                var services = new AccountServiceCollection(UserInfo);
                services.LoadForAccount(AccountKey).Assert();
                return services;
            }
        }

        /// <summary>The account's trade wastes (BILLING.ACCOUNTTRADEWASTE).</summary>
        public IAccountTradeWasteCollection AccountTradeWastes
        {
            get { return new AccountTradeWasteCollection(UserInfo, AccountKey); }
        }

        public Result Update()
        {
            Execute("UPDATE BILLING.ACCOUNT SET ACCOUNTSTATUS = @Status, FINALBILLFLAG = @Final WHERE ACCOUNTKEY = @Key",
                P("Status", ((char)Status).ToString()), P("Final", HasFinalBill ? "Y" : "N"), P("Key", AccountKey));
            return Result.Success;
        }
        public bool IsLoaded { get; private set; }

        public bool HasCredits
        {
            get
            {
                return Converter.ConvertToDecimal(Scalar("SELECT SUM(UNAPPLIEDAMT) FROM BILLING.ACCTTRAN WHERE ACCOUNTKEY = @Key AND UNAPPLIEDAMT > 0", P("Key", AccountKey))) > 0;
            }
        }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.ACCOUNT WHERE ACCOUNTKEY = @Key", P("Key", AccountKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Account " + AccountKey + " does not exist");
            Fill(row);
            IsLoaded = true;
            return Result.Success;
        }

        internal void Fill(DataRow row)
        {
            AccountKey = Converter.CastToInt(row["ACCOUNTKEY"]);
            Number = Converter.CastToString(row["ACCOUNTNUMBER"]);
            string status = Converter.CastToString(row["ACCOUNTSTATUS"]);
            Status = (AccountStatus)(status.Length > 0 ? status[0] : 'A');
            DoNotSendBills = Converter.CastToString(row["DONOTSENDBILLS"]);
            HasFinalBill = Converter.StringToBoolean(row["FINALBILLFLAG"]);
            if (row.Table.Columns.Contains("ADDRKEY"))
            {
                Address.AddressKey = Math.Max(1, Converter.CastToInt(row["ADDRKEY"]));
                Parcel.ParcelKey = Math.Max(1, Converter.CastToInt(row["PARCELKEY"]));
                Identity.IdentityKey = Math.Max(1, Converter.CastToInt(row["IDKEY"]));
                AccountContact.AccountContactKey = Math.Max(1, Converter.CastToInt(row["ACCOUNTCONTACTKEY"]));
                AccountContact.Contact.EMailAddress = Converter.CastToString(row["EMAILADDR"]);
                IsExemptFromCollections = Converter.StringToBoolean(row["COLLECTIONSEXEMPTFLAG"]);
                IsExemptFromLien = Converter.StringToBoolean(row["LIENEXEMPTFLAG"]);
            }
        }

        /// <summary>
        /// Applies the account's credits to its open items, oldest first: unpaid bills, one-off
        /// charges, positive adjustments and deposit charges. What is covered in full is marked paid.
        /// </summary>
        public Result ReconcileAccount(DateTime reconcileDate)
        {
            var provider = Provider;
            var result = provider.BeginTransaction("ReconcileAccount");
            if (result.HasFailed)
                return result;
            try
            {
                var credits = Query("SELECT TRANNO, UNAPPLIEDAMT FROM BILLING.ACCTTRAN WHERE ACCOUNTKEY = @Key AND UNAPPLIEDAMT > 0 ORDER BY TRANDATE, TRANNO", P("Key", AccountKey));
                var items = Query(
                    "SELECT 'BILL' AS KIND, BILLKEY AS ITEMKEY, DUEDATE AS ITEMDATE, BALANCE AS OPENAMT FROM BILLING.BILL WHERE ACCOUNTKEY = @Key AND UPPER(PAIDSTAT) = 'N' AND BALANCE > 0 " +
                    "UNION ALL SELECT 'ONEOFFCHARGE', ONEOFFCHARGEKEY, CHARGEDATE, AMOUNT - AMOUNTPAID FROM BILLING.ONEOFFCHARGE WHERE ACCOUNTKEY = @Key AND UPPER(FULLYPAIDSTAT) = 'N' " +
                    "UNION ALL SELECT 'ADJUSTMENT', ADJUSTMENTKEY, ADJDATE, AMOUNT - AMOUNTPAID FROM BILLING.ADJUSTMENT WHERE ACCOUNTKEY = @Key AND UPPER(FULLYPAIDSTAT) = 'N' AND AMOUNT > 0 " +
                    "UNION ALL SELECT 'DEPOSITCHARGE', DEPOSITCHARGEKEY, CHARGEDATE, AMOUNT - AMOUNTPAID FROM BILLING.DEPOSITCHARGE WHERE ACCOUNTKEY = @Key AND UPPER(FULLYPAIDSTAT) = 'N' " +
                    "ORDER BY ITEMDATE, KIND, ITEMKEY", P("Key", AccountKey));

                int creditIndex = 0;
                decimal creditLeft = credits.Rows.Count > 0 ? Converter.ConvertToDecimal(credits.Rows[0]["UNAPPLIEDAMT"]) : 0;
                foreach (DataRow item in items.Rows)
                {
                    decimal open = Converter.ConvertToDecimal(item["OPENAMT"]);
                    while (open > 0 && creditIndex < credits.Rows.Count)
                    {
                        decimal applied = Math.Min(open, creditLeft);
                        open -= applied;
                        creditLeft -= applied;
                        ApplyToItem(Converter.CastToString(item["KIND"]), Converter.CastToInt(item["ITEMKEY"]), applied, open == 0);
                        if (creditLeft == 0)
                        {
                            SetUnapplied(credits.Rows[creditIndex], 0);
                            creditIndex++;
                            creditLeft = creditIndex < credits.Rows.Count ? Converter.ConvertToDecimal(credits.Rows[creditIndex]["UNAPPLIEDAMT"]) : 0;
                        }
                    }
                    if (creditIndex >= credits.Rows.Count)
                        break;
                }
                if (creditIndex < credits.Rows.Count)
                    SetUnapplied(credits.Rows[creditIndex], creditLeft);

                return provider.Commit("ReconcileAccount");
            }
            catch (Exception e)
            {
                provider.Rollback("ReconcileAccount");
                return new Result(this, 2, ResultSeverity.Error, "Reconcile of account " + AccountKey + " failed", e);
            }
        }

        /// <summary>What the account owes on the unpaid line items that the collections record holds pending.</summary>
        public Result GetAccountCollectionsBalance(int accountKey, int collectionsKey, out decimal balance)
        {
            balance = PendingBalance(accountKey, "COLLECTIONSKEY", collectionsKey);
            return Result.Success;
        }

        /// <summary>What the account owes on the unpaid line items that the address lien holds pending.</summary>
        public Result GetAccountAddressLienBalance(int accountKey, int lienKey, ref decimal balance)
        {
            balance = PendingBalance(accountKey, "ADDRESSLIENKEY", lienKey);
            return Result.Success;
        }

        /// <summary>What the account owes on the unpaid line items that the parcel lien holds pending.</summary>
        public Result GetAccountParcelLienBalance(int accountKey, int lienKey, ref decimal balance)
        {
            balance = PendingBalance(accountKey, "PARCELLIENKEY", lienKey);
            return Result.Success;
        }

        private decimal PendingBalance(int accountKey, string keyColumn, int key)
        {
            return Converter.ConvertToDecimal(Scalar(
                "SELECT NVL(SUM(AT.TRANAMT), 0) FROM BILLING.BILL B INNER JOIN BILLING.LINEITEM LI ON LI.BILLKEY = B.BILLKEY " +
                "INNER JOIN BILLING.ACCTTRAN AT ON AT.LINEITEMKEY = LI.LINEITEMKEY " +
                "WHERE B.ACCOUNTKEY = @Account AND UPPER(LI.PAIDSTAT) = 'N' AND EXISTS (SELECT 1 FROM BILLING.LINEITEMPENDINGSTATE PS " +
                "WHERE PS.LINEITEMKEY = LI.LINEITEMKEY AND PS." + keyColumn + " = @Key AND UPPER(PS.RESOLVEDFLAG) = 'N')",
                P("Account", accountKey), P("Key", key)));
        }

        private void SetUnapplied(DataRow credit, decimal amount)
        {
            Execute("UPDATE BILLING.ACCTTRAN SET UNAPPLIEDAMT = @Amount WHERE TRANNO = @TranNo", P("Amount", amount), P("TranNo", credit["TRANNO"]));
        }

        private void ApplyToItem(string kind, int key, decimal amount, bool covered)
        {
            if (kind == "BILL")
                Execute("UPDATE BILLING.BILL SET BALANCE = BALANCE - @Amount, PAIDSTAT = @Paid WHERE BILLKEY = @ItemKey",
                    P("Amount", amount), P("Paid", covered ? "Y" : "N"), P("ItemKey", key));
            else
                Execute("UPDATE BILLING." + kind + " SET AMOUNTPAID = AMOUNTPAID + @Amount, FULLYPAIDSTAT = @Paid WHERE " + kind + "KEY = @ItemKey",
                    P("Amount", amount), P("Paid", covered ? "Y" : "N"), P("ItemKey", key));
        }
    }
}
