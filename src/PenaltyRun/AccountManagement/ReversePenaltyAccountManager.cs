/*
 * Finds the accounts and line items whose penalty charges a reversal run should undo, and builds
 * the SQL that loads them. LoadListPager runs a key query once to list every account that has
 * reversible lines. For each batch of those keys, SetContextData stores a detail query that totals
 * each line item's penalty and interest charges and payments. Both queries end with the same
 * filter from GetInnerWhereClause, so the keys paged out match the rows fetched later. Parameters
 * are registered through AddParameter and CopyParamsIntoCollection while the SQL strings are
 * built, so a context copies Parameters only after its query exists.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.AccountManagement
{
    public class ReversePenaltyAccountManager : BaseAccountManager
    {
      #region Constructors
      /// <summary>
      /// Without an adjustment, the batch size set by the base class stays in force.
      /// </summary>
      public ReversePenaltyAccountManager(PenaltyContext context) : base(context)
      {
        // A waiver by adjustment sets the adjustment's amount and approval from the accounts of
        // its batch, so all its accounts go in one batch.
        if (context.ClonedPenalty.Adjustment != null)
          TaskBatchSize = ServerApplication.SysConfig.MaxBatchUpdateLimit;
      }
      #endregion
      #region Protected Methods
      /// <summary>
      /// Prepares a context for one batch: it stores the keys and a detail query limited to them.
      /// It then creates a new parameter collection, filled from Parameters only after the query
      /// builders have run.
      /// </summary>
      protected override Result SetContextData(PenaltyContext context, IEnumerable<int> accountKeys)
      {
        context.AccountKeys = accountKeys;
        context.FetchAccountsQuery = GetReversablePenalties(accountKeys);
        context.Parameters = new DBParameterCollection();
        context.Parameters.AddRange(Parameters);
        return Result.Success;
      }

      /// <summary>
      /// Runs the key query once and turns the first column of each row into an account key. The
      /// query groups by AccountKey, so each account appears once: rows 101 and 205 give [101,
      /// 205]. If RunQuery returns null, the pager is built from null rather than from an empty
      /// list.
      /// </summary>
      protected override ListPager<int> LoadListPager()
      {
        DataTable table = RunQuery(GetReversablePenaltyKeys());
        List<int> retVal = null;
        if (table != null)
        {
          retVal = new List<int>();
          foreach (DataRow dataRow in table.Rows)
          {
            retVal.Add(Converter.CastToInt(dataRow[0]));
          }
        }
        return new ListPager<int>(retVal);
      }
      #endregion
      #region Public Methods
      /// <summary>
      /// Filters to bills with REVERSEFLAG 'N' that match the penalty key clause. An account, bill
      /// or line item key above 1 narrows it to that entity; otherwise, when ReversalOfRun's key is
      /// 1, it narrows to line items recorded for this run. Line items that this run has already
      /// reversed are left out, so running it again reverses nothing twice.
      /// </summary>
      public string GetInnerWhereClause()
      {
        // pkparams gathers the parameters that GetPenaltyKeyWhereClause and GetEntityKey add for
        // their clauses; they are merged into this manager's parameters only at the end.
        DBParameterCollection pkparams = new DBParameterCollection();
        // @Penalty serves both the NOT EXISTS check and the PenaltyLineItems subquery. It is
        // registered again on every call, and each query builder calls this method once.
        AddParameter(new DBParameter("@Penalty", Context.ClonedPenalty.PenaltyKey, DbType.Int32));
        string innerWhere = "WHERE " + Dialect.RenderUpperExpression("Bill.REVERSEFLAG", ComparisonOperator.Equal, "'N'") + " AND " + Context.ClonedPenalty.GetPenaltyKeyWhereClause("AcctTran", ref pkparams) +
          " AND NOT EXISTS (SELECT 1 FROM Billing.AcctTran Reversed WHERE Reversed.LineItemKey = LineItem.LineItemKey AND Reversed.PenaltyKey = @Penalty)";
        if (Context.ClonedPenalty.Account.AccountKey > 1 || Context.ClonedPenalty.Bill.BillKey > 1 || Context.ClonedPenalty.LineItem.LineItemKey > 1)
        {
          innerWhere += " AND " + Context.ClonedPenalty.GetEntityKey(pkparams);
        }
        else if (Context.ClonedPenalty.ReversalOfRun.PenaltyKey == 1)
        {
          innerWhere += " AND LineItem.LineItemKey in (SELECT PLI.LineItemKey From Billing.PenaltyLineItems PLI WHERE PLI.PenaltyRunKey = @Penalty)";
        }
        // This runs after both clause builders, so every placeholder they wrote into the SQL has a
        // value to bind.
        CopyParamsIntoCollection(pkparams);
        // The trailing space keeps this clause apart from whatever text a caller appends.
        innerWhere += " ";
        return innerWhere;
      }
      #endregion
      #region Private Methods
      /// <summary>
      /// Builds the per-line-item detail query for one batch of accounts, grouped by account, bill
      /// and line item. Each CASE sum picks transactions by type and designator: two type-3 rows
      /// with the penalty designator, of 10.00 and 5.00, give PenaltyChargeAmount 15.00. Payment
      /// and payment-adjustment types land in the payment columns instead. The two balance
      /// subqueries add every transaction on the line item with that designator, whatever its type,
      /// and RenderNullExpression turns a missing sum into 0.00.
      /// </summary>
      private string GetReversablePenalties(IEnumerable<int> accountKeys)
      {
        // These values are bound under the names the CASE expressions use to sort transactions
        // into charge and payment columns.
        AddParameter(new DBParameter("@TypeCharge", 3, DbType.Int32));
        AddParameter(new DBParameter("@TypePayment", 9, DbType.Int32));
        AddParameter(new DBParameter("@TypePaymentAdjustment", 10, DbType.Int32));
        AddParameter(new DBParameter("@DesignatorPenalty", 8, DbType.Int32));
        AddParameter(new DBParameter("@DesignatorPenaltyInterest", 9, DbType.Int32));

        // The account keys are written into the SQL as a literal list, so keys 101 and 205 become
        // IN (101,205). Rows are ordered by account and then by line item.
        return @"SELECT PagedAccounts.AccountKey,
       LineItem.BillKey,
       AcctTran.LineItemKey,
       BillTypeKey,
       Sum(CASE
             WHEN AcctTran.TransactionType = @TypeCharge
                  AND AcctTran.TransactionDesignator = @DesignatorPenalty THEN AcctTran.TranAmt
             ELSE 0.00
           END)              AS PenaltyChargeAmount,
       Sum(CASE
             WHEN AcctTran.TransactionType = @TypeCharge
                  AND AcctTran.TransactionDesignator = @DesignatorPenaltyInterest THEN AcctTran.TranAmt
             ELSE 0.00
           END)              AS InterestChargeAmount,
       Sum(CASE
             WHEN (AcctTran.TransactionType = @TypePayment OR AcctTran.TransactionType = @TypePaymentAdjustment) 
                  AND AcctTran.TransactionDesignator = @DesignatorPenalty THEN AcctTran.TranAmt
             ELSE 0.00
           END)              AS PenaltyPaymentAmount,
       Sum(CASE
             WHEN (AcctTran.TransactionType = @TypePayment OR AcctTran.TransactionType = @TypePaymentAdjustment) 
                  AND AcctTran.TransactionDesignator = @DesignatorPenaltyInterest THEN AcctTran.TranAmt
             ELSE 0.00
           END)              AS InterestPaymentAmount,
       ( " + GetPenaltyDateQuery() + @"  ) AS PenaltyDate,
	   1 AS PenaltyLineItemSetupKey,
       AccountNumber,
       ACCTGRP,
       ACCTSUBGRP,
       BILLINGCYCLE,
	   LineItem.PAIDSTAT,
	   LineItemSetup.TYPEINDICATOR, 
	   LineItemSetup.ONEOFFOPTIONINDICATOR,
(select " + Dialect.RenderNullExpression("sum(tranamt)", "0.00") + @" from billing.accttran where LineItemKey = LineItem.LineItemKey 
       and transactiondesignator = @DesignatorPenalty ) as LineItemPenaltyBalance,                    
(select " + Dialect.RenderNullExpression("sum(tranamt)", "0.00") + @" from billing.accttran where LineItemKey = LineItem.LineItemKey 
       and transactiondesignator = @DesignatorPenaltyInterest ) as LineItemInterestBalance 
FROM   BILLING.ACCOUNT PagedAccounts
       INNER JOIN Billing.AcctTran AcctTran
         ON PagedAccounts.ACCOUNTKEY = AcctTran.ACCOUNTKEY
       INNER JOIN Billing.LineItem LineItem
         ON AcctTran.LineItemKey = LineItem.LineItemKey
	   INNER JOIN Billing.LineItemSetup LineItemSetup
         ON LineItemSetup.LineItemSetupKey = LineItem.LineItemSetupKey
       INNER JOIN Billing.Bill Bill
         ON PagedAccounts.ACCOUNTKEY = Bill.ACCOUNTKEY
            AND Bill.BILLKEY = LineItem.BILLKEY
            AND BILL.ACCOUNTKEY = AcctTran.ACCOUNTKEY " + GetInnerWhereClause() +
            " AND PagedAccounts.AccountKey IN (" + string.Join(",", accountKeys.Select(x => x.ToString()).ToArray()) + @") GROUP  BY PagedAccounts.AccountKey,
          LineItem.BillKey,
          AcctTran.LineItemKey,
	      LineItem.LineItemKey,
          BillTypeKey,
          AccountNumber,
          ACCTGRP,
          ACCTSUBGRP,
          BILLINGCYCLE,
	      LineItem.PAIDSTAT,
	      LineItemSetup.TYPEINDICATOR, 
	      LineItemSetup.ONEOFFOPTIONINDICATOR
ORDER  BY PagedAccounts.AccountKey,
          AcctTran.LineItemKey "; 
      }

      /// <summary>
      /// Lists each account that has at least one row passing GetInnerWhereClause, grouped so every
      /// key appears once. It needs no amounts, so it has neither the LineItemSetup join nor the
      /// sums.
      /// </summary>
      private string GetReversablePenaltyKeys()
      {
        return @"SELECT PagedAccounts.AccountKey 
FROM   BILLING.ACCOUNT PagedAccounts 
       INNER JOIN Billing.AcctTran AcctTran 
         ON PagedAccounts.ACCOUNTKEY = AcctTran.ACCOUNTKEY 
       INNER JOIN Billing.LineItem LineItem 
         ON AcctTran.LineItemKey = LineItem.LineItemKey 
       INNER JOIN Billing.Bill Bill 
         ON PagedAccounts.ACCOUNTKEY = Bill.ACCOUNTKEY 
            AND Bill.BILLKEY = LineItem.BILLKEY 
            AND BILL.ACCOUNTKEY = AcctTran.ACCOUNTKEY " + GetInnerWhereClause() +
            " GROUP  BY PagedAccounts.AccountKey ";
      }

      /// <summary>
      /// Returns a correlated subquery that gives the earliest staged penalty date for the outer
      /// row's account and line item under this penalty key. It refers to the PagedAccounts and
      /// LineItem aliases, so it only works embedded in the query from GetReversablePenalties.
      /// </summary>
      private string GetPenaltyDateQuery()
      {
        DBParameterCollection pkparams = new DBParameterCollection();
        string retVal = "SELECT Min(LIPS.PenaltyDate) FROM Billing.LineItemPenalty LIP " +
                        " INNER JOIN Billing.LineItemPenaltyStage LIPS " + 
                        "     ON ( LIPS.LineItemPenaltyKey = LIP.LineItemPenaltyKey ) " + 
                        "  WHERE LIP.AccountKey = PagedAccounts.AccountKey " +
                        "           AND LIP.LineItemKey = LineItem.LineItemKey AND " + Context.ClonedPenalty.GetPenaltyKeyWhereClause("LIP", ref pkparams);
        // The penalty key clause's parameters are copied in because the outer query has to bind
        // them as well.
        CopyParamsIntoCollection(pkparams);
        return retVal;
      }
      #endregion
    }
}
