/*
 * Prices an account service by the general route. After the base rate calculation succeeds, it
 * sets the billable usage as range units and loads the rate table parameters. It then runs the
 * quantity charge for service point or owner service assets, and the consumption charge for any
 * other asset type. AccountServiceFactory returns this class when none of its more specific
 * conditions match.
 */
using System.Data;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Core;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Services
{    
    public class AccountServiceStandard : AccountService
    {
        #region Constructor

        /// <summary>
        /// Create and instance of this class.
        /// </summary>
        public AccountServiceStandard(Common.Account account, ServiceDefinitionAssetType assetType, ILineItemSetup lineItemSetup)
            : base(account, assetType, lineItemSetup)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Calculates the quantity or consumption charge amount for this service.
        /// </summary>
        /// <param name="accountActivityRow"></param>
        /// <param name="bill"></param>
        public override Result CalculateAccountServiceRate(DataRow accountActivityRow, Bill bill)
        {
            Result res = Core.Result.Success;    

            // Activity processing runs only if the base calculation succeeded. Both results are
            // combined in one Result.
            res += base.CalculateAccountServiceRate(accountActivityRow, bill);

            if (res.IsSuccess)
            {
                res += ProcessAccountServiceActivity(bill, accountActivityRow);
            }

            return res;
        }

        /// <summary>
        /// Adds nothing to the base save. It returns the base result combined with a success.
        /// </summary>
        public override Result Save(long lineItemKey, Bill bill)
        {
            Result res = Core.Result.Success;

            res += base.Save(lineItemKey, bill);
            
            return res;
        }


        #endregion

        #region Private Methods
        private Result ProcessAccountServiceActivity(Bill bill, DataRow accountActivityRow)
        {
            Result res = Core.Result.Success;

            // Set before the parameter load and the charge, which both work from the shared rate
            // table data.
            BillGenerationContext.RateTableData.RangeBasedUnits = TotalBillableUsage;

            res += LoadRateTableParams(bill, accountActivityRow);

            // Only these two asset types are priced by quantity. Every other type falls to
            // consumption.
            if (AssetType == ServiceDefinitionAssetType.ServicePoint || AssetType == ServiceDefinitionAssetType.OwnerService)
            {
                res += CalculateQuantityChargeAmount();
            }
            else
            {
                res += CalculateConsumptionChargeAmount();
            }

            return res;
        }

        #endregion
    }
}
