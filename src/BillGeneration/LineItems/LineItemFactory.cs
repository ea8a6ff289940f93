using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BatchProcesses.BillGeneration.LineItems.CDR;
using Welririx.Billing.BatchProcesses.BillGeneration.LineItems.Special;
using Welririx.Billing.BatchProcesses.BillGeneration.LineItems.Utility;
using System;
namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
	/// <summary>
	/// Class used to instantiate the appropriate Line item objects for a ILineItemSetup type.
	/// </summary>
	public class LineItemFactory
	{
		/// <summary>
		/// No instance of this class is needed.
		/// </summary>
		private LineItemFactory()
		{

		}

		/// <summary>
		/// Provides the line item object based on the ILineItemSetup type.
		/// </summary>
		/// <param name="typeIndicator">Type of ILineItemSetup to get Line Item object for</param>
		/// <param name="oneOffOption">Defines the one-off option, if applicable</param>
		/// <param name="runType">Defines the billrun type (planning or standard) in cdr billrun</param>
		/// <returns>Line Item object for ILineItemSetup Type</returns>
		public static BaseLineItem GenerateLineItem(LineItemSetupTypeIndicator typeIndicator, LineItemSetupOneOffOption oneOffOption, Welririx.Billing.BatchProcesses.BillGeneration.Common.BillRunType runType)
		{
			// The type indicator alone decides the line item class, except for Oneoff, where the
			// one-off option also matters, and Refund, where the bill run type also matters.
			switch (typeIndicator)
			{
				case LineItemSetupTypeIndicator.Utility:
				case LineItemSetupTypeIndicator.Service:
					return new ServiceBasedLineItem(typeIndicator);
				// A Oneoff setup with the Settlement option gets a SettlementLineItem; every other
				// one-off option, AccountStatus included, gets an OneoffLineItem.
				case LineItemSetupTypeIndicator.Oneoff:
					{
						switch (oneOffOption)
						{
							case LineItemSetupOneOffOption.Settlement:
								return new SettlementLineItem(typeIndicator);
							default:
								return new OneoffLineItem(typeIndicator);
						}
					}

				case LineItemSetupTypeIndicator.SettlementSchedule:
					return new SettlementLineItem(typeIndicator);
				case LineItemSetupTypeIndicator.Adjustment:
					return new AdjustmentLineItem(typeIndicator);
				case LineItemSetupTypeIndicator.Payment:
					return new PaymentLineItem(typeIndicator);
				case LineItemSetupTypeIndicator.Payrev:
					return new PaymentReversalLineItem(typeIndicator);
				case LineItemSetupTypeIndicator.NSF:
					return new NotSufficientFundsLineItem(typeIndicator);
				case LineItemSetupTypeIndicator.Penalty:
					return new PenaltyLineItem(typeIndicator);
				case LineItemSetupTypeIndicator.Deposit:
					return new DepositChargeLineItem(typeIndicator);
				case LineItemSetupTypeIndicator.Dep_Adjustment:
					return new DepositAdjustmentLineItem(typeIndicator);
				// The three CDR fee types use the classes from the CDR namespace, so the full
				// names keep them apart from like-named classes in other namespaces.
				case LineItemSetupTypeIndicator.CDR_Deposit:
					return new Welririx.Billing.BatchProcesses.BillGeneration.LineItems.CDR.DepositFeeLineItem(typeIndicator);
				case LineItemSetupTypeIndicator.CDR_Standard:
					return new Welririx.Billing.BatchProcesses.BillGeneration.LineItems.CDR.StandardFeeLineItem(typeIndicator);
				case LineItemSetupTypeIndicator.CDR_At_Cost:
					return new Welririx.Billing.BatchProcesses.BillGeneration.LineItems.CDR.AtCostFeeLineItem(typeIndicator);
				// Only a planning bill run turns a refund into a deposit refund; every other run
				// type gets a plain RefundLineItem.
				case LineItemSetupTypeIndicator.Refund:
					// need to handle a CDR refund deposit
					if (runType == BillRunType.BillRunPlan)
						return new DepositRefundLineItem(typeIndicator);
					else
						return new RefundLineItem(typeIndicator);
				case LineItemSetupTypeIndicator.Surcharge_Discount:
					return new SurchargeDiscountLineItem(typeIndicator);
				// An indicator with no case here throws rather than returning null, so adding an
				// enum value needs a new case.
				default:
					throw new System.Exception("The line item type " + typeIndicator + " is not recognized.");
			}
		}
	}
}
