/*
 * Holds the penalty charges calculated for one bill line item, fits them to the bill type's
 * maximum or minimum, and writes them as a line item penalty row followed by its charges.
 * CalculateLineItemPenalties has to run before saving, because the totals written are summed from
 * the charges when read. SaveDetails inserts each detail through a shared builder whose primary
 * key delegate stores the generated key on the detail. That builder's AfterExecution handler then
 * saves the detail's charges, which need the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data.StmtHandler.SqlBuilder;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    /// <summary>
    /// The lineItemPenalties object saves the Penalties that have been charged for a particular Line Item. 
    /// A single Line Item Penalties object is created 
    /// for each line item penalty that is charged. 
    /// </summary>
    public class PenaltyDetail
    {
        #region Fields

        private readonly LineItem _lineItem;
        private readonly PenaltyChargeList _penaltyCharges;

        #endregion

        #region BindableProperties (Must employ binding services to get/set these values)
        /// <summary>
        /// Cached totals, refreshed by CalculatePenaltyAmount on every read of PenaltyAmount or
        /// InterestAmount.
        /// </summary>
        private decimal _penaltyAmount = NullDefault.DecimalDefault;
        private decimal _interestAmount = NullDefault.DecimalDefault;

        public LineItem LineItem
        {
            get { return _lineItem; }
        }

        /// <summary>
        /// Gets the penalty charges for the line item.
        /// </summary>
        /// <value>The penalty charges.</value>
        public PenaltyChargeList PenaltyCharges
        {
            get { return _penaltyCharges; }
        }

        /// <summary>
        /// Gets or sets the detail key.
        /// </summary>
        /// <value>The detail key.</value>
        public int DetailKey { get; set; }

        /// <summary>
        /// Gets or sets the line item penalty key.
        /// </summary>
        /// <value>The line item penalty key.</value>
        public int LineItemPenaltyKey { get; set; }

        /// <summary>
        /// Gets the penalty amount.
        /// </summary>
        /// <value>The penalty amount.</value>
        public decimal PenaltyAmount
        {
            // Recomputed from the charges on each read, so it reflects any adjustment made to them
            // since the last read.
            get
            {
                CalculatePenaltyAmount();
                return _penaltyAmount;
            }
        }

        /// <summary>
        /// Gets the interest amount.
        /// </summary>
        /// <value>The interest amount.</value>
        public decimal InterestAmount
        {
            get
            {
                CalculatePenaltyAmount();
                return _interestAmount;
            }
        }

        #endregion

        #region PkBind Implementation

        /// <summary>
        /// Given to the insert builder so it stores the generated line item penalty key on the
        /// detail; charge stage rows read that key as LINEITEMPENALTYKEY.
        /// </summary>
        private readonly Action<object, object> _pkBind = (lineItemPenalty, key) => ((PenaltyDetail)lineItemPenalty).LineItemPenaltyKey = key.ConvertToInt32();
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PenaltyDetail"/> class.
        /// </summary>
        /// <param name="lineItem">The line item.</param>
        public PenaltyDetail(LineItem lineItem)
        {
            _lineItem = lineItem;
            _penaltyCharges = new PenaltyChargeList();
        }

        #endregion

        #region Methods
        /// <summary>
        /// Brings the bill's penalty total within the bill type's limits by spreading the
        /// difference over this detail's charges. isDone is only ever set to true, so the caller
        /// can stop once the difference is absorbed.
        /// </summary>
        public Result CalculateLineItemPenalties(Bill bill, ref bool isDone)
        {
            Result result = Result.Success;
            decimal differenceAmount = NullDefault.DecimalDefault;
            // A BillMaximum equal to NullDefault.DecimalDefault counts as unset and leaves
            // billMaximum at 0.
            decimal billMaximum = 0;
            if (bill.BillType.BillMaximum != NullDefault.DecimalDefault)
            {
                billMaximum = bill.BillType.BillMaximum;
            }
            // Example: a BillPenalty of 120 with a maximum of 100 gives a difference of 20.
            // Charges of 15 and 10 become empty and 5, the difference is used up, and isDone is
            // set.
            if (billMaximum != NullDefault.DecimalDefault && billMaximum < bill.BillPenalty)
            {
                differenceAmount = bill.BillPenalty - billMaximum;
                result += AdjustToBillTypeMaximum(ref differenceAmount);
                if (result.IsSuccess  && differenceAmount == NullDefault.DecimalDefault)
                {
                   isDone = true;
                }
            }
            else if (bill.BillType.BillMinimum != NullDefault.DecimalDefault && bill.BillType.BillMinimum > bill.BillPenalty)
            {
                // Example: a minimum of 50 with a BillPenalty of 30 adds 20 to the first charge.
                // isDone is set on success without checking the remaining difference.
                differenceAmount = bill.BillType.BillMinimum - bill.BillPenalty;
                result += AdjustToBillTypeMinimum(ref differenceAmount);
                if (result.IsSuccess)
                {
                    isDone = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Creates the line item penalty record.
        /// </summary>
        /// <returns></returns>
        public Result CreateLineItemPenalty()
        {
            // One ILineItemPenalty builder is shared through BuilderService; the detail that
            // creates it attaches the key delegate and the AfterExecution handler once.
            var builder = this.LineItem.Bill.Account.Context.Accounts.BuilderService.GetCreateBuilderFor<ILineItemPenalty>();
            
            if (builder == null)
            {
                builder = this.LineItem.Bill.Account.Context.Accounts.BuilderService.CreateInsertBuilderFor<ILineItemPenalty>();
                builder.SetPkBindDelegate(_pkBind);

                builder.AfterExecution += (source, args) =>
                {
                    var failures = args.GetResultFailures<PenaltyDetail>();
                    foreach (var failure in failures)
                    {
                        ProcessLog.Publish(ProcessLog.BillRunLog,
                            "Unable to create PenaltyDetail for " + failure.AssociatedObject.LineItem.Bill.Account.AccountNumber + (" due to an update/insert failure"));
                        this.LineItem.Bill.Account.Context.Accounts.AddFailedAccount(
                            failure.AssociatedObject.LineItem.Bill.Account, failure.FailedResult);
                    }

                    // Each detail that was inserted now carries its key, so its charges are saved.
                    // A failed save logs the failure and marks the account as failed without
                    // stopping the other details.
                    var _penaltyDetails = args.GetSuccessfulObjects<PenaltyDetail>();
                    foreach (var pd in _penaltyDetails)
                    {
                        var saveResult = pd.PenaltyCharges.SaveCharges(_lineItem, pd.LineItemPenaltyKey);
                        if (saveResult.HasFailed)
                        {
                            ProcessLog.Publish(ProcessLog.BillRunLog,
                                "Unable to create PenaltyCharges for " + pd.LineItem.Bill.Account.AccountNumber + (" due to an update/insert failure"));
                            this.LineItem.Bill.Account.Context.Accounts.AddFailedAccount(
                                pd.LineItem.Bill.Account, saveResult);
                        }
                    }
                };
            }
            // PENALTYAMOUNT and INTERESTAMOUNT read the summed totals at this moment, so any
            // adjustments must be made before this call.
            builder.AssociateWith(this)
                .SetValueFor("ACCOUNTKEY", _lineItem.Bill.Account.AccountKey, typeof(int))
                .SetValueFor("LINEITEMKEY", _lineItem.LineItemKey, typeof(Int64))
                .SetValueFor("PENALTYKEY", _lineItem.Bill.Account.Context.ClonedPenalty.PenaltyKey, typeof(int))
                .SetValueFor("PENALTYAMOUNT", PenaltyAmount, typeof(decimal))
                .SetValueFor("INTERESTAMOUNT", InterestAmount, typeof(decimal))
                .SetValueFor("PENALTYTABLEKEY", _lineItem.PenaltyTableKey, typeof(int))
                .SetValueFor("PENALTYTABLEDETAILKEY", DetailKey, typeof(int))
                .SetValueFor("ADDBY", _lineItem.Bill.AccessUser.UserName, typeof(string))
                ;
            return Result.Success;
        }

        private Result AdjustToBillTypeMaximum(ref decimal differenceAmount)
        {
            var result = Result.Success;
            // Every charge is called even after the difference is absorbed, and each sees the
            // remainder left by the charges before it.
            foreach (var charge in PenaltyCharges)
            {
               charge.AdjustToBillTypeMaximum(ref differenceAmount);
            }
            return result;
        }

        private Result AdjustToBillTypeMinimum(ref decimal differenceAmount)
        {
            var result = Result.Success;
            foreach (var charge in PenaltyCharges)
            {
                // Only charges reached while the difference is still above the default are
                // adjusted; once the first charge takes it all, the rest are skipped.
                if (differenceAmount > NullDefault.DecimalDefault)
                {
                    charge.AdjustToBillTypeMinimum(ref differenceAmount);
                }
            }
            return result;
        }

        private void CalculatePenaltyAmount()
        {
            if(PenaltyCharges == null) return;
            _penaltyAmount = PenaltyCharges.Sum(x => x.PenaltyAmount);
            _interestAmount = PenaltyCharges.Sum(x => x.InterestAmount);
        }

        #endregion
    }

    /// <summary>
    /// Collection of PenaltyDetail
    /// </summary>
    public class PenaltyDetailList : List<PenaltyDetail>
    {
        /// <summary>
        /// Inserts each detail in order and stops at the first failed result; the charges are saved
        /// afterwards by the builder's handler.
        /// </summary>
        public Result SaveDetails()
        {
            Result result = Result.Success;
            foreach (var penaltyDetail in this)
            {
                result += penaltyDetail.CreateLineItemPenalty();
                if (result.HasFailed) break;
            }
            return result;
        }
    }
}
