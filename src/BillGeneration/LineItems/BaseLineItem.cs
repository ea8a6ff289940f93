/*
 * Holds the state and save steps shared by bill line item subclasses built from account-activity
 * rows. A subclass fills the item in ProcessAccountActivity, usually through
 * GenerateLineItemDetails and then UpdateLineItemDetailsInList, which adds it to the bill's
 * LineItemList or folds it into an existing cumulative entry. Saving is queued on shared SQL
 * builders from BuilderService: CreateLineItem adds an insert, and that builder's after-execution
 * handler stores the generated key and calls SaveAccountActivities. That queues an
 * account-activity update, whose handler in turn calls PostLineItemSave. The TypeConverter and
 * IConvertible members turn the item into an ILineItem component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data.StmtHandler.SqlBuilder;

namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
    public abstract class BaseLineItem : TypeConverter, IConvertible
    {
        #region Fields

        /// <summary>
        /// Account-activity DataRows this item was built from. GenerateLineItemDetails appends each
        /// row, and UpdateAccountActivities takes its WHERE values from the first entry.
        /// </summary>
        private readonly ArrayList _accountActivity;
        /// <summary>
        /// Stays null until ActualAmount is assigned; while null, ActualAmount returns Amount and
        /// Variance is therefore zero.
        /// </summary>
        private decimal? _actualAmount;
        private decimal _amount;
        /// <summary>
        /// Created on first read by CalculationDetailKeys rather than in the constructor.
        /// </summary>
        private List<long> _calculationDetailKeys;

        /// <summary>
        /// Sent as LINEITEMUNITS and LINEITEMUSAGE and copied into the ILineItem conversion; these
        /// keep NullDefault.DoubleDefault unless a subclass assigns them.
        /// </summary>
        protected double _lineItemUnits = NullDefault.DoubleDefault;
        protected double _billableUsage = NullDefault.DoubleDefault;
        protected int _accountServiceKey = 1;
        /// <summary>
        /// Holds 1 until the insert builder's primary-key delegate writes the generated key through
        /// LineItemKey.
        /// </summary>
        protected long lineItemKey = 1L;

        #endregion

        #region Properties

        /// <summary>
        /// Gates both SaveAccountActivities and the PostLineItemSave calls made by the
        /// account-activity update handler.
        /// </summary>
        protected abstract bool CanPostSave { get; }

        public bool IsFYILineItem
        {
            get { return IsInformationOnlyLineItem(); }
        }

        public decimal ActualAmount
        {
            get { return _actualAmount ?? Amount; }
            set { _actualAmount = value; }
        }

        public bool IncludedInBudgetedAmount { get; set; }

        public bool IsVariant { get; set; }

        public decimal Variance
        {
            get { return ActualAmount - Amount; }
        }

        public Bill Bill { get; set; }

        public string PrintText { get; set; }

        public int PrintOrder { get; set; }

        public int CalculationOrder { get; set; }

        public int PrincipalPayOrder { get; set; }

        public int PenaltyPayOrder { get; set; }

        /// <summary>
        /// Each assignment is rounded to two places with Math.Round's default midpoint-to-even
        /// rule, so 10.125 becomes 10.12 and 10.135 becomes 10.14.
        /// </summary>
        public decimal Amount
        {
            get { return _amount; }
            set { _amount = Math.Round(value, 2); }
        }

        public bool IsPaid { get; set; }

        public int ActivityCount { get; set; }

        public int LineItemSetupKey { get; set; }

        /// <summary>
        /// The setup is looked up again on each read from the bill type's loaded setups, with the
        /// lookup's Result passed to Assert. With no Bill set, the property returns null.
        /// </summary>
        public ILineItemSetup LineItemSetup
        {
            get
            {
                ILineItemSetup lineItemSetup = null;
                if (Bill != null)
                {
                    Bill.BillType.LoadedLineItemSetups.TryGetValue(LineItemSetupKey, Bill.AccessUser, out lineItemSetup).Assert();
                }
                return lineItemSetup;
            }
        }

        public LineItemSetupTypeIndicator TypeIndicator { get; set; }

        public ArrayList UnProcessedActivity
        {
            get { return _accountActivity; }
        }

        public long LineItemKey
        {
            get { return lineItemKey; }
            internal set { lineItemKey = value; }
        }

        public bool SkipEvaluatingUserException { get; set; }

        /// <summary>
        /// True only for Charge items whose amount is below NullDefault.DecimalDefault.
        /// </summary>
        public bool IsDiscount
        {
            get { return TypeIndicator == LineItemSetupTypeIndicator.Charge && Amount < NullDefault.DecimalDefault; }
        }

        /// <summary>
        /// A read never sees null while nothing is stored: a missing list is created on first
        /// access. The setter can store null, which the next read replaces with an empty list.
        /// </summary>
        protected internal List<long> CalculationDetailKeys
        {
            get
            {
                if (_calculationDetailKeys == null)
                {
                    _calculationDetailKeys = new List<long>();
                }
                return _calculationDetailKeys;
            }
            set { _calculationDetailKeys = value; }
        }

        public ISqlBuilderStorageService BuilderService { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Items start out paid and with an empty activity list; AdjustmentLineItem sets IsPaid
        /// back to false.
        /// </summary>
        protected BaseLineItem()
        {
            IsPaid = true;
            _accountActivity = new ArrayList();
        }

        #endregion

        #region Methods

        public abstract Result ProcessAccountActivity(DataRow accountActivityRow, Bill bill);

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the cast to AdjustmentLineItem is reached only
        /// when TypeIndicator is Adjustment. That short-circuit is what makes the cast part of the
        /// last condition.
        /// </summary>
        private bool IsInformationOnlyLineItem()
        {
            return TypeIndicator == LineItemSetupTypeIndicator.PreviousBalance ||
                   TypeIndicator == LineItemSetupTypeIndicator.Refund ||
                   TypeIndicator == LineItemSetupTypeIndicator.Deposit ||
                   TypeIndicator == LineItemSetupTypeIndicator.Payment ||
                   TypeIndicator == LineItemSetupTypeIndicator.Adjustment &&
                   ((AdjustmentLineItem) this).IsLineItemAdjustment;
        }

        /// <summary>
        /// Records the row in the target's UnProcessedActivity and copies the setup and ordering
        /// columns onto it. A null target yields an error Result instead of throwing. A row lacking
        /// any of these columns throws from the DataRow indexer.
        /// </summary>
        protected Result GenerateLineItemDetails(DataRow accountActivityRow, BaseLineItem lineItemDetail)
        {
            Result result = Result.Success;
            if (lineItemDetail != null)
            {
                lineItemDetail.UnProcessedActivity.Add(accountActivityRow);
                lineItemDetail.LineItemSetupKey = Converter.CastToInt(accountActivityRow["LineItemSetupKey"]);
                lineItemDetail.PrincipalPayOrder = Converter.CastToInt(accountActivityRow["PrincipalPayOrder"]);
                lineItemDetail.PenaltyPayOrder = Converter.CastToInt(accountActivityRow["PenaltyPayOrder"]);
                lineItemDetail.PrintOrder = Converter.CastToInt(accountActivityRow["PrintOrder"]);
                lineItemDetail.PrintText = Converter.CastToString(accountActivityRow["PrintText"]);
                lineItemDetail.CalculationOrder = Converter.CastToInt(accountActivityRow["CalculationOrder"]);
            }
            else
            {
                result += new Result(this, 2519980, ResultSeverity.Error,
                    "LineItemDetails object is null in LineItemListBase:GenerateLineItemDetails(). ");
            }
            return result;
        }

        /// <summary>
        /// Requires Bill to be set. The item joins Bill.LineItemList unless an entry with the same
        /// setup key and a Cumulative setup is already there. Its amount is then adjusted according
        /// to its own setup's type.
        /// </summary>
        protected void UpdateLineItemDetailsInList(string listKey, BaseLineItem newLineItemDetails)
        {
            // The setup lookup on each list entry runs only for entries whose setup key matches,
            // since && short-circuits.
            bool isCumulativeInList = Bill.LineItemList.Count(lineItem =>
                lineItem.LineItemSetupKey == newLineItemDetails.LineItemSetupKey &&
                lineItem.LineItemSetup.OneOffTypeIndicator == LineItemSetupOneOffOption.Cumulative) > 0;

            if (!isCumulativeInList)
            {
                Bill.LineItemList.Add(newLineItemDetails);
            }

            ILineItemSetup lineItemSetup;
            Bill.BillType.LoadedLineItemSetups.TryGetValue(newLineItemDetails.LineItemSetupKey, Bill.AccessUser, out lineItemSetup);

            if (lineItemSetup.TypeIndicator == LineItemSetupTypeIndicator.OneOffCharge)
            {
                // Credit one-off charges are forced negative: 25.00 becomes -25.00, while -25.00
                // or 0 is kept as it is.
                if (lineItemSetup.OneOffTypeIndicator == LineItemSetupOneOffOption.Credit)
                {
                    newLineItemDetails.Amount = newLineItemDetails.Amount > 0m
                        ? Math.Round(0m - newLineItemDetails.Amount, 2)
                        : Math.Round(newLineItemDetails.Amount, 2);
                    return;
                }

                if (lineItemSetup.OneOffTypeIndicator == LineItemSetupOneOffOption.Cumulative)
                {
                    // This is the first item for this cumulative setup; it was just added to the
                    // list above, so only its rounding is applied.
                    if (!isCumulativeInList)
                    {
                        newLineItemDetails.Amount = Math.Round(newLineItemDetails.Amount, 2);
                        return;
                    }

                    // A later item of the same cumulative setup is folded into the first list
                    // entry with that setup key and is never added to the list itself. For
                    // example, an existing 40.00 plus a new 15.50 leaves the existing entry at
                    // 55.50.
                    BaseLineItem existingLineItem = Bill.LineItemList.First(lineItem =>
                        lineItem.LineItemSetupKey == newLineItemDetails.LineItemSetupKey);
                    existingLineItem.Amount += Math.Round(newLineItemDetails.Amount, 2);
                    return;
                }

                newLineItemDetails.Amount = Math.Round(newLineItemDetails.Amount, 2);
                return;
            }

            // Setups other than OneOffCharge keep their sign and only get the two-place rounding.
            newLineItemDetails.Amount = Math.Round(newLineItemDetails.Amount, 2);
        }

        /// <summary>
        /// Only queues the insert through CreateLineItem. The account-activity update follows from
        /// the insert builder's after-execution handler, not from here.
        /// </summary>
        public virtual Result SaveLineItem()
        {
            Result result = Result.Success;
            result += CreateLineItem();
            return result;
        }

        /// <summary>
        /// When CanPostSave is false this succeeds without queueing anything.
        /// </summary>
        public virtual Result SaveAccountActivities()
        {
            if (CanPostSave)
            {
                return UpdateAccountActivities(UnProcessedActivity);
            }
            return Result.Success;
        }

        /// <summary>
        /// Default hook that reports success; subclasses with rate rows can override it.
        /// </summary>
        protected internal virtual Result CreateLineItemRates()
        {
            return Result.Success;
        }

        /// <summary>
        /// Called by the account-activity update handler for saved items whose CanPostSave is true;
        /// the base version does nothing.
        /// </summary>
        protected virtual Result PostLineItemSave()
        {
            return Result.Success;
        }

        /// <summary>
        /// Adds this item's column values to the shared insert builder and returns success without
        /// executing anything. The handlers below run only when that builder is executed by its
        /// owner.
        /// </summary>
        protected Result CreateLineItem()
        {
            Result resAccount = Result.Success;

            var builder = BuilderService.GetCreateBuilderFor<ILineItem>();
            // When the service has no builder yet, one is created and its handlers are attached. A
            // builder the service already holds is reused as is, so later items only add their
            // values and no handlers are added twice.
            if (builder == null)
            {
                builder = BuilderService.CreateInsertBuilderFor<ILineItem>();
                // Writes the database-generated key back into LineItemKey, which the later
                // account-activity and line-item-rate updates send.
                builder.SetPkBindDelegate((lineItem, key) =>
                {
                    ((BaseLineItem) lineItem).LineItemKey = Converter.ConvertToInt64(key);
                });
                // Each distinct failed item logs and marks its bill as failed in
                // BillGenerationContext. Each distinct saved item receives this builder service
                // and then queues its own account-activity update.
                builder.AfterExecution += (source, args) =>
                {
                    foreach (var failure in args.GetResultFailures<BaseLineItem>().Distinct())
                    {
                        ProcessLog.Publish(ProcessLog.BillRunLog,
                            "Unable to create lineitems for Bill " + failure.AssociatedObject.Bill.BillKey +
                            " due to an insert failure");
                        BillGenerationContext.AddFailedBill(failure.AssociatedObject.Bill, failure.FailedResult);
                    }

                    foreach (var savedLineItem in args.GetSuccessfulObjects<BaseLineItem>().Distinct())
                    {
                        savedLineItem.BuilderService = BuilderService;
                        resAccount += savedLineItem.SaveAccountActivities();
                    }
                };
            }

            // Values are bound to this item through AssociateWith, which the handlers above later
            // read back as success or failure objects.
            builder.AssociateWith(this)
                .SetValueFor("LINEITEMSETUPKEY", LineItemSetupKey, typeof(int))
                .SetValueFor("PRINCIPALPAYORDER", PrincipalPayOrder, typeof(int))
                .SetValueFor("PENALTYPAYORDER", PenaltyPayOrder, typeof(int))
                .SetValueFor("PRINTORDER", PrintOrder, typeof(int))
                .SetValueFor("PRINTTEXT", PrintText ?? DBNull.Value.ToString(), typeof(string));
            builder.SetValueFor("LINEITEMAMT", Amount, typeof(decimal))
                .SetValueFor("PAIDSTAT", IsPaid ? "Y" : "N", typeof(string))
                .SetValueFor("LINEITEMUNITS", _lineItemUnits, typeof(double))
                .SetValueFor("LINEITEMUSAGE", _billableUsage, typeof(double))
                .SetValueFor("BILLKEY", Bill.BillKey, typeof(int))
                .SetValueFor("ADDBY", Bill.AccessUser.UserName, typeof(string))
                .SetValueFor("ACCOUNTSERVICEKEY", _accountServiceKey, typeof(int))
                .SetValueFor("PENALTYDATE", Bill.DelinquentDate, typeof(DateTime))
                .SetValueFor("ACTUALAMT", ActualAmount, typeof(decimal));

            // With the BudgetBilling switch off, the insert carries no BUDGETEDAMOUNTFLAG or
            // VARIANTFLAG values at all.
            if (HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.BudgetBilling))
            {
                builder.SetValueFor("BUDGETEDAMOUNTFLAG", IncludedInBudgetedAmount ? "Y" : "N", typeof(string))
                    .SetValueFor("VARIANTFLAG", IsVariant ? "Y" : "N", typeof(string));
            }

            return resAccount;
        }

        /// <summary>
        /// Mutates and returns the left operand instead of building a new object. Its amount
        /// becomes the sum, and it stays paid only if both operands were paid. For example, 10.00
        /// paid plus 5.00 unpaid leaves the left item at 15.00 and unpaid.
        /// </summary>
        public static BaseLineItem operator +(BaseLineItem exitingLineItemBase, BaseLineItem newLineItemBase)
        {
            BaseLineItem lineItem = exitingLineItemBase;
            lineItem.Amount = exitingLineItemBase.Amount + newLineItemBase.Amount;
            lineItem.IsPaid = exitingLineItemBase.IsPaid & newLineItemBase.IsPaid;
            return lineItem;
        }

        /// <summary>
        /// Queues an update that sets this bill's key and this line item's key on the
        /// account-activity rows matched by the key columns of the first activity row.
        /// </summary>
        protected Result UpdateAccountActivities(ArrayList activityKeys)
        {
            Result resAccount = Result.Success;
            // UnProcessedActivity must hold at least one row, because its first entry is read by
            // index.
            var activityRow = (DataRow) activityKeys[0];

            // Like the insert builder, this one is created with its handler on first use and
            // reused afterwards; the handler runs PostLineItemSave only for items whose
            // CanPostSave is true.
            UpdateSqlBuilder builder = BuilderService.GetUpdateBuilderFor<IAccountActivity>();
            if (builder == null)
            {
                builder = BuilderService.CreateUpdateBuilderFor<IAccountActivity>();
                builder.AfterExecution += (source, args) =>
                {
                    foreach (var failure in args.GetResultFailures<BaseLineItem>().Distinct())
                    {
                        ProcessLog.Publish(ProcessLog.BillRunLog,
                            "Unable to update account activities for Bill " + failure.AssociatedObject.Bill.BillKey +
                            " due to an insert failure");
                        BillGenerationContext.AddFailedBill(failure.AssociatedObject.Bill, failure.FailedResult);
                    }

                    foreach (var savedLineItem in args.GetSuccessfulObjects<BaseLineItem>().Distinct()
                        .Where(x => x.CanPostSave))
                    {
                        resAccount += savedLineItem.PostLineItemSave();
                    }
                };
            }

            builder.AssociateWith(this)
                .SetValueFor("BILLKEY", Bill.BillKey, typeof(int))
                .SetValueFor("LINEITEMKEY", lineItemKey, typeof(long));

            ColumnValue whereBillKey = builder.Where.SetColumn(new ColumnArrayValue("BILLKEY", typeof(int)));
            // The row match uses the bill key only when the cloned bill run is a recalculation;
            // otherwise it compares BILLKEY against 1.
            whereBillKey.Value = Bill.BillType.ClonedBillRun.IsReCalculate ? Bill.BillKey : 1;
            // This WHERE value gets its own parameter name, kept apart from the BILLKEY value in
            // the SET list above.
            whereBillKey.ParameterName = "wBillKey";

            // Every key column below is matched against the same first activity row.
            builder.Where
                .SetValueFor("ACCOUNTKEY", Converter.CastToInt(activityRow["AccountKey"]), typeof(int), false)
                .SetValueFor("LINEITEMSETUPKEY", Converter.CastToInt(activityRow["LineItemSetupKey"]), typeof(int), false)
                .SetValueFor("PAYMENTKEY", Converter.CastToInt(activityRow["PaymentKey"]), typeof(int), false)
                .SetValueFor("PENALTYKEY", Converter.CastToInt(activityRow["PenaltyKey"]), typeof(int), false)
                .SetValueFor("ADJUSTMENTKEY", Converter.CastToInt(activityRow["AdjustmentKey"]), typeof(int), false)
                .SetValueFor("DEPOSITADJUSTMENTKEY", Converter.CastToInt(activityRow["DepositAdjustmentKey"]), typeof(int), false)
                .SetValueFor("ACCOUNTSERVICEKEY", Converter.CastToInt(activityRow["AccountServiceKey"]), typeof(int), false)
                .SetValueFor("ONEOFFCHARGEKEY", Converter.CastToInt(activityRow["OneoffChargeKey"]), typeof(int), false)
                .SetValueFor("DEPOSITCHARGEKEY", Converter.CastToInt(activityRow["DepositChargeKey"]), typeof(int), false)
                .SetValueFor("APPFEEKEY", Converter.CastToInt(activityRow["APPFEEKEY"]), typeof(int), false)
                .SetValueFor("REFUNDKEY", Converter.CastToInt(activityRow["REFUNDKEY"]), typeof(int), false);

            return resAccount;
        }

        /// <summary>
        /// Queues an update that sets LINEITEMKEY on line-item-rate rows whose given column equals
        /// key. Builders are fetched and created per column name, so each column has its own
        /// builder and failure handler.
        /// </summary>
        protected Result UpdateLineItemKeyInLineItemRate(string column, long key)
        {
            // Upper-casing first means differently cased spellings of one column share the same
            // builder and log text.
            column = column.ToUpper();

            UpdateSqlBuilder builder = BuilderService.GetUpdateBuilderFor<ILineItemRate>(column);
            if (builder == null)
            {
                builder = BuilderService.CreateUpdateBuilderFor<ILineItemRate>(column);
                builder.AfterExecution += (source, args) =>
                {
                    foreach (var failure in args.GetResultFailures<BaseLineItem>().Distinct())
                    {
                        ProcessLog.Publish(ProcessLog.BillRunLog,
                            "Unable to update lineitemrate for Bill " + failure.AssociatedObject.Bill.BillKey +
                            " and column " + column + " due to an update failure");
                        BillGenerationContext.AddFailedBill(failure.AssociatedObject.Bill, failure.FailedResult);
                    }
                };
            }

            builder.AssociateWith(this);
            // This sends the current LineItemKey, so a call made before the insert's key bind
            // would send the default 1.
            builder.SetValueFor("LINEITEMKEY", LineItemKey, typeof(long));
            builder.Where.SetValueFor(column, key, typeof(long), false);
            return Result.Success;
        }

        #endregion

        #region TypeConverter

        /// <summary>
        /// Every value is reported as valid, whatever it is.
        /// </summary>
        public override bool IsValid(ITypeDescriptorContext context, object value)
        {
            return true;
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(ILineItem))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Builds a new ILineItem component carrying this item's fields. It writes through
        /// lineItem.LineItemSetup, lineItem.Bill and lineItem.AccountService, so the component from
        /// NewComponent must already have those objects, and this item must have a Bill.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(ILineItem))
            {
                ILineItem lineItem = ServerApplication.NewComponent<ILineItem>();
                lineItem.LineItemSetup.LineItemSetupKey = LineItemSetupKey;
                lineItem.PrincipalPayOrder = PrincipalPayOrder;
                lineItem.PenaltyPayOrder = PenaltyPayOrder;
                lineItem.PrintOrder = PrintOrder;
                lineItem.PrintText = PrintText;
                lineItem.LineItemAmount = Amount;
                lineItem.IsPaid = IsPaid;
                lineItem.LineItemUnits = _lineItemUnits;
                lineItem.BillableUsage = _billableUsage;
                lineItem.Bill.BillKey = Bill.BillKey;
                lineItem.AddedBy = Bill.AccessUser.UserName;
                lineItem.AccountService.AccountServiceKey = _accountServiceKey;
                lineItem.LineItemKey = LineItemKey;
                lineItem.ActualAmount = ActualAmount;
                lineItem.IsVariant = IsVariant;
                lineItem.IsIncludedInBudgetedAmount = IncludedInBudgetedAmount;
                return lineItem;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        #endregion

        #region IConvertible

        /// <summary>
        /// The IConvertible members exist for ToType; every primitive conversion below throws
        /// NotSupportedException.
        /// </summary>
        public TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }

        public bool ToBoolean(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public byte ToByte(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public char ToChar(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public DateTime ToDateTime(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public decimal ToDecimal(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public double ToDouble(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public short ToInt16(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public int ToInt32(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public long ToInt64(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public sbyte ToSByte(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public float ToSingle(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the object's default ToString and ignores the provider.
        /// </summary>
        public string ToString(IFormatProvider provider)
        {
            return base.ToString();
        }

        /// <summary>
        /// Lets Convert.ChangeType reach the converter. ILineItem goes to the ConvertTo override
        /// above, string goes to the base TypeConverter, and any other target throws
        /// NotSupportedException.
        /// </summary>
        public object ToType(Type conversionType, IFormatProvider provider)
        {
            if (CanConvertTo(conversionType))
            {
                return ConvertTo(this, conversionType);
            }
            throw new NotSupportedException();
        }

        public ushort ToUInt16(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public uint ToUInt32(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public ulong ToUInt64(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
