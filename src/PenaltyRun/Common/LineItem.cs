/*
 * Represents one bill line item during a penalty run. It is built from a data row, works out the
 * amount subject to penalty, runs the bill's penalty table to fill its penalty details, and queues
 * the database update of its penalty date, penalized flag and paid status. The owning Bill
 * supplies the run context, the bill type flags and the penalty table cache. Penalty and interest
 * totals are re-summed from PenaltyDetails on every read, whereas LineItemAmount is computed once
 * and cached. All line items of a context share one update builder, whose completion handler logs
 * failures and creates account activity once per distinct bill.
 */
using System;
using System.Linq;
using System.Data;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;
using Welririx.Core.Data.StmtHandler.SqlBuilder;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class LineItem : LineItemBase
    {
        #region Constructors

        public LineItem(DataRow dataRow, Bill bill) : base(bill)
        {
            _penaltyDetails = new PenaltyDetailList();
            MapValues(dataRow);
        }
        #endregion Constructors

        #region Fields

        private readonly PenaltyDetailList _penaltyDetails;
        private decimal _penaltyAmount = NullDefault.DecimalDefault;
        private decimal _interestAmount = NullDefault.DecimalDefault;
        /// <summary>
        /// NullDefault.DecimalDefault marks the amount as not yet computed.
        /// </summary>
        private decimal _lineItemAmount = NullDefault.DecimalDefault;

        /// <summary>
        /// Given to the update builder so it can write a key back into the line item, converted to
        /// Int64.
        /// </summary>
        private readonly Action<object, object> _pkBind = (lineItem, key) => ((LineItem)lineItem).LineItemKey = Converter.ConvertToInt64(key);
        
        #endregion Fields
        #region Properties

        public PenaltyDetailList PenaltyDetails
        {
            get { return _penaltyDetails; }
        }

        public decimal LineItemAmount
        {
            get
            {
                // When GetLineItemAmount itself returns the sentinel, as for paid items, the value
                // is recomputed on every read.
                if (_lineItemAmount == NullDefault.DecimalDefault)
                {
                    _lineItemAmount = GetLineItemAmount();
                }
                return _lineItemAmount;
            }
            set { _lineItemAmount = value; }
        }

        public decimal PenaltyAmount
        {
            get
            {
                // Re-sums the details on each read, so the value always reflects the current
                // PenaltyDetails contents.
                CalculatePenaltyAmount();
                return _penaltyAmount;
            }
        }

        public decimal InterestAmount
        {
            get
            {
                CalculatePenaltyAmount();
                return _interestAmount;
            }
        }

        public DateTime DelinquentDate { get; set; }

        public DateTime BillDate { get; set; }

        public DateTime FromDate { get; set; }

        public int PenaltyCodeKey { get; set; }

        public int ApplicationFeeKey { get; set; }

        public DateTime TransactionDate
        {
            get
            {
                // Penalty-aged bill types use the bill date. Other bill types use the run date, or
                // the current clock time on cancel/rebill runs.
                if (!Bill.Account.Context.ClonedPenalty.IsCancelReBillRun)
                {
                    return Bill.BillType.IsPenaltyAged ? BillDate : Bill.Account.Context.ClonedPenalty.RunDate;
                }
                else
                    return Bill.BillType.IsPenaltyAged ? BillDate : DateTime.Now;
            }
        }

        public int PenaltyTableKey { get; set; }

        public int PenaltyTableDetailKey { get; set; }

        public DateTime LastPenaltyDate { get; set; }

        public bool IsPenaltyPenalized
        {
            get { return Bill.BillType.IsPenaltyPenalized; }
        }

        #endregion Properties

        #region Methods

        public override Result Calculate()
        {
            var result = Result.Success;

            // Captured before ProcessPenaltyTable can change them, so projection runs can restore
            // the values UpdatePenaltyDate would otherwise write.
            var fullyPenalized = IsFullyPenalized;
            var penDate = PenaltyDate;

            // The penalty table is looked up through the bill's cache by penalty code and run
            // date.
            var penaltyTable = Bill.GetPenaltyTableProxyCache(PenaltyCodeKey, Bill.Account.Context.ClonedPenalty.RunDate);
            result += penaltyTable.ProcessPenaltyTable(Bill.Account.Context.ClonedPenalty.RunDate, Bill.Account.AccountComponent, this);

            if (result.IsSuccess)
            {
                if (Bill.Account.Context.ClonedPenalty.RunType == PenaltyRunType.ProjectPenalties)
                {
                    PenaltyDate = penDate;
                    IsFullyPenalized = fullyPenalized;
                }
                PenaltyTableKey = penaltyTable.PenaltyTableKey;
            }
            else
                result += new Result(this, 1810018L,
                                     ResultSeverity.Error,
                                     string.Format("Unable to generate Penalties in {0}().", "CalculatePenalty"));
            return result;
        }

        public Result CalculateBillTypeMinMax(ref bool isDone)
        {
            var result = Result.Success;
            foreach (var detail in PenaltyDetails)
            {
                // A detail can set isDone to stop the remaining details; the flag reaches the
                // caller by ref. Failures alone do not stop the loop.
                result += detail.CalculateLineItemPenalties(Bill, ref isDone);
                if (isDone)
                    break;
            }
            return result;
        }

        public override Result Save()
        {
            var result = Result.Success;
            // Details are saved only when penalty plus interest is positive; a zero total writes
            // nothing and still succeeds.
            if ((PenaltyAmount + InterestAmount) > 0)
                result += PenaltyDetails.SaveDetails();

            return result;
        }

        /// <summary>
        /// Update LineItem with PenaltyDate
        /// </summary>
        /// <returns></returns>
        public override Result UpdatePenaltyDate()
        {
            var result = Result.Success;

            // The builder is shared through the context's BuilderService. Only the first line item
            // creates it and attaches the key bind and completion handler, so they are registered
            // once.
            var penalizeAllBill = Bill.Account.Context.Accounts.BuilderService.GetUpdateBuilderFor<ILineItem>();
            if (penalizeAllBill == null)
            {
                penalizeAllBill = Bill.Account.Context.Accounts.BuilderService.CreateUpdateBuilderFor<ILineItem>();
                penalizeAllBill.SetPkBindDelegate(_pkBind);
                penalizeAllBill.AfterExecution += (source, args) =>
                    {
                        // Each failed line item is logged and its account is marked failed for the
                        // context.
                        var failResults = args.GetResultFailures<LineItem>();
                        foreach (var failResult in failResults)
                        {
                            ProcessLog.Publish(ProcessLog.BillRunLog,
                                               string.Format(
                                                   "Unable to create PenaltyDetail for {0} due to an update/insert failure",
                                                   failResult.AssociatedObject.Bill.Account.AccountNumber));

                            Bill.Account.Context.Accounts.AddFailedAccount(failResult.AssociatedObject.Bill.Account,
                                                                           failResult.FailedResult);
                        }

                        // A bill with several successful line items appears once per account,
                        // setup and penalty combination, so its account activity is created only
                        // once.
                        var successBills = args.GetSuccessfulObjects<LineItem>().Select(x => x.Bill)
                                               .Distinct(new BillAccountEqualityComparer());
                        foreach (var bill in successBills)
                        {
                            bill.CreateAccountActivity();
                        }
                    };
            }         
           var keepPaid = this.IsPaidStat;
           // Paid items of any non-Income type are reset to unpaid, and their proxy status is
           // reset with debt validation. OneTime items are the exception: one whose one-off option
           // is not OneTimeAmount keeps its paid status.
           if(this.IsPaidStat && this.LineItemSetupTypeIndicator != LineItemSetupTypeIndicator.Income)
            {
               if(this.LineItemSetupTypeIndicator != LineItemSetupTypeIndicator.OneTime || this.LineItemSetupOneOffOption == LineItemSetupOneOffOption.OneTimeAmount)
               {
                   keepPaid = false;
                   result += LineItemProxy.SetPaidStatusFlagAndValidateDebts(false); 
               }
            } 
           // This only queues the row in the shared builder; the database write happens when the
           // builder executes, and PAIDSTAT is written as "N" unless the item stays paid.
           penalizeAllBill.AssociateWith(this).SetValueFor("PENALTYDATE", this.PenaltyDate, typeof(DateTime))
                                                .SetValueFor("PENALIZEDFLAG", IsFullyPenalized ? "Y" : "N", typeof(string))
                                                .SetValueFor("PAIDSTAT", keepPaid ? "Y" : "N" , typeof(string));
            const bool annotate = false;
            // Limits the queued update to this line item's row.
            penalizeAllBill.Where.SetValueFor("LINEITEMKEY", LineItemKey, typeof(long), annotate);

            return result;
        }

        #region Helper methods

        /// <summary>
        /// Dates go through Convert.ToDateTime and charges through direct decimal casts, so null
        /// columns or unknown enum text throw; LineItemList.Load turns such exceptions into an
        /// error result. PenaltyDate loses its time part through the base setter.
        /// </summary>
        private void MapValues(DataRow row)
        {
            LineItemKey = Converter.CastToLong(row["LineItemKey"]);
            PenaltyCodeKey = Converter.CastToInt(row["PenaltyCodeKey"]);
            ApplicationFeeKey = Converter.CastToInt(row["AppFeeKey"]);
            DelinquentDate = Convert.ToDateTime(row["DelinquentDate"]);
            PenaltyDate = Convert.ToDateTime(row["PenaltyDate"]);
            LastPenaltyDate = Convert.ToDateTime(row["LastPenaltyDate"]);
            BillDate = Convert.ToDateTime(row["BillDate"]);
            FromDate = Convert.ToDateTime(row["BillPerFrDate"]);
            PrincipalCharge = (decimal)row["PRCharge"];
            PenaltyCharge = (decimal)row["PECharge"];
            PrincipalPayment = (decimal)row["PRPayment"];
            PenaltyPayment = (decimal)row["PEPayment"];
            IsPaidStat = Converter.StringToBoolean(row["PaidStat"].ToString());
            LineItemSetupTypeIndicator = (LineItemSetupTypeIndicator)Enum.Parse(typeof(LineItemSetupTypeIndicator), row["TYPEINDICATOR"].ToString());
            LineItemSetupOneOffOption = (LineItemSetupOneOffOption)Enum.Parse(typeof (LineItemSetupOneOffOption), row["ONEOFFOPTIONINDICATOR"].ToString());
        }
        
        /// <summary>
        /// Entire-bill types always use principal charge, plus penalty charge when penalties are
        /// penalized, whatever the paid status. For other types, paid items return the sentinel.
        /// Unpaid penalize-all types use charges only, and the rest add payments too. For example,
        /// a PRCharge of 100 with a PRPayment of -40, unpenalized penalties and no penalize-all
        /// gives 60; with penalize-all it gives 100.
        /// </summary>
        private decimal GetLineItemAmount()
        {
            decimal lineItemAmt;

            if (Bill.BillType.IsPenalizeEntireBill)
            {
                lineItemAmt = IsPenaltyPenalized ? PrincipalCharge + PenaltyCharge : PrincipalCharge;
            }
            else if(IsPaidStat == false )
            {
                if (!IsPenaltyPenalized && Bill.BillType.IsPenalizeAll)
                    lineItemAmt = PrincipalCharge;
                else if (!IsPenaltyPenalized && !Bill.BillType.IsPenalizeAll)
                    lineItemAmt = PrincipalCharge + PrincipalPayment;
                else if (IsPenaltyPenalized && Bill.BillType.IsPenalizeAll)
                    lineItemAmt = PrincipalCharge + PenaltyCharge;
                else if (IsPenaltyPenalized && !Bill.BillType.IsPenalizeAll)
                    lineItemAmt = PrincipalCharge + PrincipalPayment + PenaltyCharge + PenaltyPayment;
                else
                    lineItemAmt = NullDefault.DecimalDefault;
            }
            else
            {
                lineItemAmt = NullDefault.DecimalDefault;
            }
            return lineItemAmt;
        }

        private void CalculatePenaltyAmount()
        {
            if (_penaltyDetails == null) return;

            _penaltyAmount = PenaltyDetails.Sum(x => x.PenaltyAmount);
            _interestAmount = PenaltyDetails.Sum(x => x.InterestAmount);
        }

        #endregion Helper methods

        /// <summary>
        /// The out value is null unless evaluation succeeds and an exception actually applies.
        /// </summary>
        public Result EvaluateUserException(out IUserException lineItemUserException)
        {
            var result = Result.Success;

            lineItemUserException = null;

            // Exception codes are loaded once per bill type for today's date and cached on the
            // BillType, so all of its line items reuse them.
            if (Bill.BillType.UserExceptionList == null)
            {
                Bill.BillType.UserExceptionList = ServerApplication.NewComponent<IBatchProcessExceptionCollection>();
                result += Bill.BillType.UserExceptionList.LoadUserExceptionCodesForProcess(
                    Bill.BillType.BillTypeKey,
                    UserExceptionProcessType.LineItemCalculation,
                    ServerApplication.GetDateToday());
            }

            if (result.IsSuccess && Bill.BillType.UserExceptionList.Count > 0)
            {
                var exceptionList = Bill.BillType.UserExceptionList;
                var userException = ServerApplication.NewComponent<IUserException>();
                {
                    userException.CurrentProcessType = UserExceptionProcessType.LineItemCalculation;
                    // Evaluates against the account and a transaction built from this line item's
                    // current penalty totals.
                    result +=
                        userException.EvaluateException(ref exceptionList, Bill.Account.AccountComponent, CreateAccountTransaction());
                    if (result.IsSuccess && userException.IsEvaluatedException)
                        lineItemUserException = userException;
                }
            }

            return result;
        }

        /// <summary>
        /// The transaction carries the line item key, the run's penalty key, and penalty plus
        /// interest summed from the details at call time.
        /// </summary>
        private IAccountTransaction CreateAccountTransaction()
        {
            var accountTransaction = ServerApplication.NewComponent<IAccountTransaction>();
            {
                accountTransaction.BatchFlags |= HelperMethods.AdjustBatchFlagOptions();
                accountTransaction.LineItem.LineItemKey = LineItemKey;
                accountTransaction.Penalty.PenaltyKey = Bill.Account.Context.ClonedPenalty.PenaltyKey;
                accountTransaction.Amount = PenaltyAmount + InterestAmount;
            }
            return accountTransaction;
        }

        #endregion Methods
    }
}
