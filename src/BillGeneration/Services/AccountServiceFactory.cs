/*
 * Picks which account service subclass prices a line item, from the line item setup and flags in
 * the activity row. Each branch passes the same account, asset type and setup to the chosen
 * constructor.
 */
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using System;
using System.Data;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Services
{
    public class AccountServiceFactory
    {
        /// <summary>
        /// The private constructor means the class is only used through its static method.
        /// </summary>
        private AccountServiceFactory()
        { }

        public static AccountService CreateAccountService(Common.Account account,
            ILineItemSetup lineItemSetup, DataRow activity, ServiceDefinitionAssetType assetType)
        {   
            // The order of the checks settles overlaps. A fixed-charge setup wins over both
            // activity flags. The impervious-area flag counts only for service point assets. Trade
            // waste is checked before the consumption setup. Anything else gets the standard
            // service.
            if (lineItemSetup.ServiceBasedTypeIndicator== LineItemSetupSrvBasedOption.FixedCharge)
                return new AccountServiceFixedCharge(account, assetType, lineItemSetup);
            else if (Core.Converter.StringToBoolean(Core.Converter.CastToString(activity["ImperviousAreaOnlyFlag"])) &&
                (assetType == ServiceDefinitionAssetType.ServicePoint))
                return new AccountServiceStormWater(account, assetType, lineItemSetup);
            else if (Core.Converter.StringToBoolean(Core.Converter.CastToString(activity["TradeWasteFlag"])))
                return new AccountServiceTradeWaste(account, assetType, lineItemSetup);
            else if (lineItemSetup.ServiceBasedTypeIndicator == LineItemSetupSrvBasedOption.ConsumptionBased)
                return new AccountServiceConsumption(account, assetType, lineItemSetup);
            else
                return new AccountServiceStandard(account, assetType, lineItemSetup);
        }

    }
}
