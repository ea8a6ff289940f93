/*
 * Represents one penalty or interest charge on a bill line item and writes it through two chained
 * inserts. Bill type maximums and minimums adjust PenaltyAmount or InterestAmount through a
 * running difference passed by reference. SaveCharge puts a line item penalty stage row on a
 * shared insert builder. Once that builder runs, each charge that succeeded runs
 * CreatePenaltyCharge, which puts an account transaction row on a second shared builder. When that
 * builder succeeds, the penalty date of each affected line item is updated.
 */
using System;
using System.Linq;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data.StmtHandler;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class PenaltyCharge
    {
        private readonly PenaltyDetail _penaltyDetail;
        public PenaltyDetail PenaltyDetail
        {
            get { return _penaltyDetail; }
        }

        /// <summary>
        /// Chooses which amount a charge uses. In the bill adjustments, FlatCharge routes to
        /// PenaltyAmount and any other value to InterestAmount, while the inserts write
        /// InterestAmount only for PercentCharge and PenaltyAmount otherwise.
        /// </summary>
        public PenaltyInterest FrequencyType { get; set; }

        #region BindableProperties (Must employ binding services to get/set these values)

        /// <summary>
        /// The account, line item and penalty keys and the transaction user are read through the
        /// detail's line item each time rather than stored, so they follow whatever that chain
        /// holds when the insert values are set.
        /// </summary>
        private int AccountKey
        {
            get { return PenaltyDetail.LineItem.Bill.Account.AccountKey; }
        }

        private Int64 LineItemKey
        {
            get { return PenaltyDetail.LineItem.LineItemKey; }
        }

        private int PenaltyKey
        {
            get { return PenaltyDetail.LineItem.Bill.Account.Context.ClonedPenalty.PenaltyKey; }
        }

        public Decimal PenaltyAmount { get; set; }

        public Decimal InterestAmount { get; set; }

        public string TransactionBy
        {
            get { return PenaltyDetail.LineItem.Bill.Account.Context.ClonedPenalty.UserInfo.Employee.EmployeeID; }
        }


        public DateTime TransactionDate
        {
            get { return PenaltyDetail.LineItem.TransactionDate; }
        }

        public DateTime DelinquentDate { get; set; }

        public int Designation { get; set; }

        public int TransactionType
        {
            get { return (int)AccountTransactionType.BillAdjustment; }
        }
        public int AppFeeKey
        {
            get { return PenaltyDetail.LineItem.ApplicationFeeKey; }
        }

        public int FrequencyKey { get; set; }

        public DateTime ChargeDate { get; set; }
        public int DailyNumberDays { get; set; }

        public decimal LineItemAmount { get; set; }

        public decimal OriginalLineItemAmount { get; set; }

        #endregion
        ////Constructor
        public PenaltyCharge(PenaltyDetail penaltyDetail)
        {
            _penaltyDetail = penaltyDetail;
        }

        #region Methods

        /// <summary>
        /// Lowers this charge's active amount by as much of differenceAmount as it can hold, and
        /// leaves the rest in differenceAmount for the next charge.
        /// </summary>
        public Result AdjustToBillTypeMaximum(ref decimal differenceAmount)
        {
            var result = Result.Success;
            if (FrequencyType == PenaltyInterest.FlatCharge)
            {
                PenaltyAmount = CalculateMaximum(ref differenceAmount, PenaltyAmount);
            }
            else
            {
                InterestAmount = CalculateMaximum(ref differenceAmount, InterestAmount);
            }
            return result;
        }

        /// <summary>
        /// Returns the reduced amount and updates the remaining difference. For example, a
        /// difference of 5 against 8 returns 3 and resets the difference to
        /// NullDefault.DecimalDefault. A difference of 10 against 8 leaves a difference of 2 and
        /// returns the default, which empties the charge.
        /// </summary>
        private static decimal CalculateMaximum(ref decimal differenceAmount, decimal penaltyAmount)
        {
            decimal newPenaltyAmount;
            if (differenceAmount <= penaltyAmount)
            {
                newPenaltyAmount = penaltyAmount - differenceAmount;
                differenceAmount = NullDefault.DecimalDefault;
            }
            else
            {
                differenceAmount -= penaltyAmount;
                newPenaltyAmount = NullDefault.DecimalDefault;
            }
            return newPenaltyAmount;
        }

        /// <summary>
        /// Adds the whole difference to this charge's active amount and resets the difference, so
        /// the first charge reached takes all of the shortfall.
        /// </summary>
        public Result AdjustToBillTypeMinimum(ref decimal differenceAmount)
        {
            var result = Result.Success;
            if (FrequencyType == PenaltyInterest.FlatCharge)
            {
                PenaltyAmount += differenceAmount;
                differenceAmount = NullDefault.DecimalDefault;
            }
            else
            {
                InterestAmount += differenceAmount;
                differenceAmount = NullDefault.DecimalDefault;
            }
            return result;
        }

        /// <summary>
        /// Returns Success as written, because CreateLineItemPenaltyStages returns Success; insert
        /// failures are reported later through the builder's AfterExecution handler.
        /// </summary>
        public Result SaveCharge()
        {
            Result result = Result.Success;
            result += CreateLineItemPenaltyStages();
            return result;
        }

        public Result CreateLineItemPenaltyStages()
        {
            // A charge with neither a positive penalty nor a positive interest amount writes
            // nothing, so it also never reaches CreatePenaltyCharge.
            if (PenaltyAmount > 0 || InterestAmount > 0)
            {
                // The insert builder is shared through BuilderService. Only the charge that first
                // finds none creates it and attaches the handler, so the handler is attached once
                // rather than once per charge.
                var builder = this.PenaltyDetail.LineItem.Bill.Account.Context.Accounts.BuilderService.GetCreateBuilderFor<ILineItemPenaltyStage>();

                if (builder == null)
                {
                    builder = this.PenaltyDetail.LineItem.Bill.Account.Context.Accounts.BuilderService.CreateInsertBuilderFor<ILineItemPenaltyStage>();
                    builder.AfterExecution += (source, args) =>
                    {
                        // Failed rows are logged to the bill run log and their accounts recorded
                        // as failed. Only rows that succeeded go on to the account transaction
                        // insert, so no transaction is written without its stage row.
                        var failures = args.GetResultFailures<PenaltyCharge>();
                        foreach (var failure in failures)
                        {
                            ProcessLog.Publish(ProcessLog.BillRunLog,
                                "Unable to create PenaltyDetail for " + failure.AssociatedObject.PenaltyDetail.LineItem.Bill.Account.AccountNumber + (" due to an update/insert failure"));
                            this.PenaltyDetail.LineItem.Bill.Account.Context.Accounts.AddFailedAccount(
                                failure.AssociatedObject.PenaltyDetail.LineItem.Bill.Account, failure.FailedResult);
                        }
                        var _charges = args.GetSuccessfulObjects<PenaltyCharge>().ToList();
                        _charges.ForEach(x => x.CreatePenaltyCharge());
                    };
                }

                // LINEITEMPENALTYKEY must already hold the key bound by the parent detail's
                // insert, which is why charges are saved from that insert's AfterExecution
                // handler.
                builder.AssociateWith(this)
                    .SetValueFor("LINEITEMPENALTYKEY", PenaltyDetail.LineItemPenaltyKey, typeof (int))
                    .SetValueFor("LINEITEMAMOUNT", LineItemAmount, typeof (Decimal))
                    .SetValueFor("DAILYNUMBEROFDAYS", DailyNumberDays, typeof (int))
                    .SetValueFor("PENALTYFREQUENCYKEY", FrequencyKey, typeof (int))
                    .SetValueFor("PENALTYDATE", ChargeDate, typeof (DateTime))
                    .SetValueFor("PENALTYAMOUNT", FrequencyType == PenaltyInterest.PercentCharge ? InterestAmount : PenaltyAmount, typeof(decimal))
                    .SetValueFor("ADDBY", _penaltyDetail.LineItem.Bill.AccessUser.UserName, typeof (string))
                    ;
            }
            return Result.Success;
        }
        /// <summary>
        /// Sets Designation to interest or penalty charge, then puts the account transaction row on
        /// a shared IAccountTransaction builder, creating the builder and its handler only on first
        /// use.
        /// </summary>
        public Result CreatePenaltyCharge()
        {
            Designation = FrequencyType == PenaltyInterest.PercentCharge
                                         ? (int)AdjustmentDesignation.InterestCharge
                                         : (int)AdjustmentDesignation.PenaltyCharge;

            var builder = this.PenaltyDetail.LineItem.Bill.Account.Context.Accounts.BuilderService.GetCreateBuilderFor<IAccountTransaction>();
            if(builder == null)
            {
                builder = this.PenaltyDetail.LineItem.Bill.Account.Context.Accounts.BuilderService.CreateInsertBuilderFor<IAccountTransaction>();

                builder.AfterExecution += (source, args) =>
                    {
                        var failures = args.GetResultFailures<PenaltyCharge>();
                        foreach (var failure in failures)
                        {
                            ProcessLog.Publish(ProcessLog.BillRunLog,
                                "Unable to create PenaltyDetail for " + failure.AssociatedObject.PenaltyDetail.LineItem.Bill.Account.AccountNumber + (" due to an update/insert failure"));
                            this.PenaltyDetail.LineItem.Bill.Account.Context.Accounts.AddFailedAccount(
                                failure.AssociatedObject.PenaltyDetail.LineItem.Bill.Account, failure.FailedResult);
                        }
                        // Distinct collapses several successful charges on the same line item, so
                        // UpdatePenaltyDate runs once per line item.
                        var _lineItems = args.GetSuccessfulObjects<PenaltyCharge>()
                            .Select(x => x.PenaltyDetail.LineItem)
                            .Distinct().ToList();
                        _lineItems.ForEach(x => x.UpdatePenaltyDate());
                    };
            }

            // PENALTYKEY and SOURCEKEY both carry the cloned penalty's key, and SOURCETYPE marks
            // the transaction as coming from a penalty. TRANAMT uses the same amount choice as the
            // stage row.
            builder.AssociateWith(this)
                .SetValueFor("ACCOUNTKEY", AccountKey, typeof(int))
                .SetValueFor("LINEITEMKEY", LineItemKey, typeof(Int64))
                .SetValueFor("PENALTYKEY", PenaltyKey, typeof(int))
                .SetValueFor("TRANBY", this.TransactionBy, typeof(string))
                .SetValueFor("TRANDATE", this.TransactionDate, typeof(DateTime))
                .SetValueFor("TRANSACTIONDESIGNATOR", this.Designation, typeof(int))
                .SetValueFor("TRANSACTIONTYPE", this.TransactionType, typeof(int))
                .SetValueFor("ADDBY",_penaltyDetail.LineItem.Bill.AccessUser.UserName, typeof(string))
                .SetValueFor("SOURCEKEY", this.PenaltyKey, typeof(int))
                .SetValueFor("SOURCETYPE", AccountTransactionSource.SourcePenalty.CastToInt(), typeof(int))
                .SetValueFor("TRANAMT", FrequencyType == PenaltyInterest.PercentCharge ? InterestAmount : PenaltyAmount, typeof(decimal))
                ;
            return Result.Success;
        }
        #endregion
    }
}
