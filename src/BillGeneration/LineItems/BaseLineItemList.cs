/*
 * BaseLineItemList holds a bill's line items and keeps them ordered by CalculationOrder whenever
 * Add is called on it. Each Calculate method walks the whole list, skips null entries, and starts
 * from NullDefault.DecimalDefault. It then adds the Amount of every item whose TypeIndicator
 * belongs to one bill section. The principal and deposit totals also call private per-item helpers
 * chosen by BillRunType. AssertPaidStatus marks items whose amount equals that default as paid.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
    using System.Collections.Generic;

    using Welririx.Core;
    using Welririx.Core.Business;
    using Welririx.Billing.BatchProcesses.BillGeneration.Common;

    public class BaseLineItemList : List<BaseLineItem>
    {
        public int BillKey { get; set; }

        /// <summary>
        /// Sums the Amount of every non-null item with a matching LineItemSetupKey, and returns the
        /// default unchanged when none match. For example, items with key 5 worth 10 and 2.50 and
        /// one with key 7 worth 4 give default + 12.50 for key 5.
        /// </summary>
        public decimal GetAmountToSurcharge(int lineItemSetupKey)
        {
            decimal amountToGetSurchargeOn = NullDefault.DecimalDefault;

            foreach (BaseLineItem lineItem in this)
            {
                if (lineItem != null && lineItem.LineItemSetupKey == lineItemSetupKey)
                {
                    amountToGetSurchargeOn += lineItem.Amount;
                }
            }

            return amountToGetSurchargeOn;
        }

        /// <summary>
        /// This hides List.Add rather than overriding it. Calls through a List&lt;BaseLineItem&gt;
        /// reference, AddRange or Insert do not re-sort. The sort runs over the whole list after
        /// each add, and List.Sort is not stable, so items with equal CalculationOrder may change
        /// places.
        /// </summary>
        public new void Add(BaseLineItem lineitem)
        {
            base.Add(lineitem);

            this.Sort(delegate(BaseLineItem x, BaseLineItem y)
            {
                return x.CalculationOrder.CompareTo(y.CalculationOrder);
            });
        }

        /// <summary>
        /// Items flagged IsDiscount are left out entirely. Category charges count only when at or
        /// above the default; those below it are the ones CalculateDiscountLineItemsAmount takes.
        /// For example, PrincipalAdjustment 20, CategoryCharge 50 and LateFee 5 give default + 75
        /// on a normal run. On a ClosingDepositRefund run the late fee is not picked up, giving
        /// default + 70, and deposit fee, charge and adjustment items are counted instead.
        /// </summary>
        public decimal CalculatePrincipalLineItemsAmount(BillRunType runType)
        {
            decimal principal = NullDefault.DecimalDefault;

            foreach (BaseLineItem lineItem in this)
            {
                if (lineItem != null && lineItem.IsDiscount == false)
                {
                    if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.PrincipalAdjustment)
                    {
                        principal = principal + lineItem.Amount;
                    }

                    if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.CategoryCharge)
                    {
                        if (lineItem.Amount >= NullDefault.DecimalDefault)
                        {
                            principal = principal + lineItem.Amount;
                        }
                    }

                    // Exactly one helper runs per item. ClosingDepositRefund runs take the
                    // deposit-related types, and every other run type takes late and at-cost fees.
                    if (runType == BillRunType.ClosingDepositRefund)
                    {
                        principal = principal +
                                    CalculateCdrPrincipalLineItemsAmount(lineItem);
                    }
                    else
                    {
                        principal = principal +
                                    CalculateUtilityInterimPrincipalLineItemsAmount(lineItem);
                    }
                }
            }
            return principal;
        }

        /// <summary>
        /// Returns the item's Amount added to the default for LateFee or AtCostFee items, and the
        /// default alone otherwise.
        /// </summary>
        private static decimal CalculateUtilityInterimPrincipalLineItemsAmount(
            BaseLineItem lineItem)
        {
            decimal principal = NullDefault.DecimalDefault;

            if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.LateFee)
            {
                principal = principal + lineItem.Amount;
            }

            if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.AtCostFee)
            {
                principal = principal + lineItem.Amount;
            }

            return principal;
        }

        /// <summary>
        /// Returns the item's Amount added to the default for DepositFee, DepositCharge or
        /// DepositAdjustment items, and the default alone otherwise.
        /// </summary>
        private static decimal CalculateCdrPrincipalLineItemsAmount(BaseLineItem lineItem)
        {
            decimal principal = NullDefault.DecimalDefault;

            if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.DepositFee)
            {
                principal = principal + lineItem.Amount;
            }

            if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.DepositCharge)
            {
                principal = principal + lineItem.Amount;
            }

            if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.DepositAdjustment)
            {
                principal = principal + lineItem.Amount;
            }

            return principal;
        }

        /// <summary>
        /// Sums only Penalty-type items; IsDiscount is not consulted here.
        /// </summary>
        public decimal CalculatePenaltyLineItemsAmount(BillRunType runType)
        {
            decimal penalty = NullDefault.DecimalDefault;

            foreach (BaseLineItem lineItem in this)
            {
                if (lineItem != null && lineItem.TypeIndicator == LineItemSetupTypeIndicator.Penalty)
                {
                    penalty = penalty + lineItem.Amount;
                }
            }
            return penalty;
        }

        /// <summary>
        /// StandardFee and DepositChargeOrRefund items count on every run. DepositRefund items are
        /// added only on ClosingDepositRefund runs, through the helper.
        /// </summary>
        public decimal CalculateDepositLineItemsAmount(BillRunType runType)
        {
            decimal deposit = NullDefault.DecimalDefault;

            foreach (BaseLineItem lineItem in this)
            {
                if (lineItem != null)
                {
                    if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.StandardFee)
                    {
                        deposit = deposit + lineItem.Amount;
                    }

                    if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.DepositChargeOrRefund)
                    {
                        deposit = deposit + lineItem.Amount;
                    }

                    if (runType == BillRunType.ClosingDepositRefund)
                    {
                        deposit = deposit +
                                  CalculateCdrDepositLineItemsAmount(lineItem);
                    }
                }
            }
            return deposit;
        }

        /// <summary>
        /// Returns the item's Amount added to the default for DepositRefund items, and the default
        /// alone otherwise.
        /// </summary>
        private static decimal CalculateCdrDepositLineItemsAmount(BaseLineItem lineItem)
        {
            decimal deposit = NullDefault.DecimalDefault;

            if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.DepositRefund)
            {
                deposit = deposit + lineItem.Amount;
            }
            return deposit;
        }

        /// <summary>
        /// Takes CategoryCharge items below the default, the complement of the principal rule, so
        /// each category charge lands in just one of the two totals.
        /// </summary>
        public decimal CalculateDiscountLineItemsAmount(BillRunType runType)
        {
            decimal discount = NullDefault.DecimalDefault;

            foreach (BaseLineItem lineItem in this)
            {
                if (lineItem != null && lineItem.TypeIndicator == LineItemSetupTypeIndicator.CategoryCharge 
                    && lineItem.Amount < NullDefault.DecimalDefault)
                {
                    discount = discount + lineItem.Amount;
                }
            }
            return discount;
        }

        /// <summary>
        /// Counts PaymentReversal and Refund types together as one payments figure.
        /// </summary>
        public decimal CalculatePaymentLineItemsAmount(BillRunType runType)
        {
            decimal payments = NullDefault.DecimalDefault;

            foreach (BaseLineItem lineItem in this)
            {
                if (lineItem != null)
                {
                    if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.PaymentReversal)
                    {
                        payments = payments + lineItem.Amount;
                    }

                    if (lineItem.TypeIndicator == LineItemSetupTypeIndicator.Refund)
                    {
                        payments = payments + lineItem.Amount;
                    }
                }
            }
            return payments;
        }

        /// <summary>
        /// Counts only AdjustmentCharge items.
        /// </summary>
        public decimal CalculateAdjustmentLineItemsAmount(BillRunType runType)
        {
            decimal adjustments = NullDefault.DecimalDefault;

            foreach (BaseLineItem lineItem in this)
            {
                if (lineItem != null && lineItem.TypeIndicator == LineItemSetupTypeIndicator.AdjustmentCharge)
                {
                    adjustments = adjustments + lineItem.Amount;
                }
            }
            return adjustments;
        }

        /// <summary>
        /// Only ever sets IsPaid to true for items whose Amount equals the default. It never clears
        /// the flag, so items already marked paid stay paid.
        /// </summary>
        public void AssertPaidStatus()
        {
            foreach (BaseLineItem lineitem in this)
            {
                if (lineitem != null && lineitem.Amount == NullDefault.DecimalDefault)
                {
                    lineitem.IsPaid = true;
                }
            }
        }
    }
}
