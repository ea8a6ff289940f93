// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>An account transaction (BILLING.ACCTTRAN, key TRANNO); REFTRANNO is the credit a payment transaction applies.</summary>
    public class AccountTransaction : Component, IAccountTransaction
    {
        public AccountTransaction(IAccessUser user) : base(user)
        {
            LineItem = new LineItem(user);
            Penalty = new Penalty(user);
        }

        public long TransactionNumber { get; set; }

        /// <summary>The transaction's account (null until loaded, or when it has none).</summary>
        public IAccount Account { get; private set; }

        public int AccountKey { get; private set; }
        public int PayKey { get; private set; }
        public long RefTranNo { get; private set; }
        public int TransactionDesignator { get; private set; }
        public int TransactionType { get; private set; }
        public ILineItem LineItem { get; private set; }
        public IPenalty Penalty { get; private set; }
        public decimal Amount { get; set; }

        /// <summary>Loads the transaction and its account; NoDataFound when there is none.</summary>
        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.ACCTTRAN WHERE TRANNO = @Key", P("Key", TransactionNumber));
            if (row == null)
                return Result.NoDataFound;
            Fill(row);
            Account = LoadAccount(UserInfo, row["ACCOUNTKEY"]);
            return Result.Success;
        }

        internal static IAccount LoadAccount(IAccessUser user, object accountKey)
        {
            var account = new Account(user) { AccountKey = Converter.CastToInt(accountKey) };
            return account.LoadByKey().IsSuccess ? account : null;
        }

        internal void Fill(DataRow row)
        {
            TransactionNumber = Converter.CastToLong(row["TRANNO"]);
            AccountKey = Converter.CastToInt(row["ACCOUNTKEY"]);
            PayKey = Converter.CastToInt(row["PAYKEY"]);
            RefTranNo = Converter.CastToLong(row["REFTRANNO"]);
            TransactionDesignator = Converter.CastToInt(row["TRANSACTIONDESIGNATOR"]);
            TransactionType = Converter.CastToInt(row["TRANSACTIONTYPE"]);
            LineItem.LineItemKey = Converter.CastToLong(row["LINEITEMKEY"]);
            Penalty.PenaltyKey = Converter.CastToInt(row["PENALTYKEY"]);
            Amount = Converter.ConvertToDecimal(row["TRANAMT"]);
        }

        /// <summary>Posts the opposite of this applied amount and gives it back to the credit it came from.</summary>
        public Result CreateAccountTransactionsForUnappliedPaymentOrCredit()
        {
            try
            {
                Execute("INSERT INTO BILLING.ACCTTRAN (ACCOUNTKEY, LINEITEMKEY, PAYKEY, REFTRANNO, TRANDATE, TRANBY, TRANAMT, TRANSACTIONDESIGNATOR, TRANSACTIONTYPE, ADDBY) " +
                        "VALUES (@Account, @LineItem, @PayKey, @RefTranNo, SYSDATE, @By, @Amount, @Designator, @Type, @By)",
                    P("Account", AccountKey), P("LineItem", LineItem.LineItemKey), P("PayKey", PayKey), P("RefTranNo", RefTranNo), P("By", UserInfo.UserName),
                    P("Amount", -Amount), P("Designator", TransactionDesignator), P("Type", TransactionType));
                Execute("UPDATE BILLING.ACCTTRAN SET UNAPPLIEDAMT = UNAPPLIEDAMT + @Amount WHERE TRANNO = @RefTranNo", P("Amount", -Amount), P("RefTranNo", RefTranNo));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Transaction " + TransactionNumber + " not unapplied", e);
            }
        }
    }
}
