/*
 * Adds trade waste charges on top of the base account service charge. After the base rate
 * calculation succeeds, LoadRateTableParams runs. Billable usage is then summed per waste type
 * code into the shared BillGenerationContext.RateTableData.WasteTypes, either from the account's
 * trade waste fields for meter-based services or from its account trade waste records otherwise.
 * CalculateTradeWasteChargeAmount prices those totals, and group-rate flat charges are added to
 * LineItemAmount. After the base save, Save marks the sources it used: for meter-based sample-rate
 * services it resets field result values and links samples to the line item, otherwise it flags
 * each qualifying account trade waste record.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration.Services
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;

    using Welririx.Core;
    using Welririx.Core.AccessControl;
    using Welririx.Core.Business;
    using Welririx.Core.Data;

    using Welririx.Billing.BillingCommon;
    using Welririx.Billing.BatchProcesses.BillGeneration.Common;
    using Welririx.Resources.RateTable;
    using Welririx.Util.DataAccess.BillingCommon;

    public class AccountServiceTradeWaste : AccountService
    {
        #region Properties...
        #region private objects..
        /// <summary>
        /// Running total of rounded group-rate flat charges; it is only ever added to, and
        /// ProcessTradeWaste adds it to LineItemAmount.
        /// </summary>
        private decimal _flatChargeAmount;
        #endregion
        #endregion

        #region Constructor "Initialisation"        
        /// <summary>constructor</summary>
        /// <param name="account">account</param>
        /// <param name="assetType">assetType</param>
        /// <param name="lineItemSetup">lineItemSetup</param>
        public AccountServiceTradeWaste(Account account, ServiceDefinitionAssetType assetType, ILineItemSetup lineItemSetup)
            : base(account, assetType, lineItemSetup)
        {
        }
        #endregion
        #region Public Methods...
        #region Other
        #region Calc Rate
        /// <summary>public override Result.</summary>
        /// <param name="accountActivityRow">accountActivityRow.</param>
        /// <param name="bill">bill.</param>
        /// <returns>Result.</returns>
         public override Result CalculateAccountServiceRate(DataRow accountActivityRow, Bill bill)
        {
            Result result = Result.Success;

            // Trade waste processing runs only when the base calculation succeeds.
            result += base.CalculateAccountServiceRate(accountActivityRow, bill);            
            if (result.IsSuccess)
            {
                result += this.ProcessTradeWasteService(bill, accountActivityRow);
            }
            
            return result;
        }
        
        private Result ProcessTradeWasteService(Bill bill, DataRow accountActivityRow)
        {
            Result result = Result.Success;
            // The source branch below runs whatever LoadRateTableParams returns; pricing in
            // ProcessTradeWaste runs only when the combined result is success.
            result += this.LoadRateTableParams(bill, accountActivityRow);
            
            // Meter-based services draw usage from the account trade waste fields; all others use
            // the account's trade waste records.
            if (this.IsMeterBased)
            {
                result += this.ProcessAssetTradeWaste(bill);
            }
            else
            {
                result += this.ProcessNonAssetTradeWaste(bill);
            }
            
            if (result.IsSuccess)
            {
                result += this.ProcessTradeWaste();
            }

            return result;
        }
        #endregion Calc Rate complete
        #endregion

        /// <summary>public override Result.</summary>
        /// <param name="lineItemKey">lineItemKey.</param>
        /// <param name="bill">bill.</param>
        /// <returns>Result.</returns>
         public override Result Save(long lineItemKey, Bill bill)
         {
             Result result = Result.Success;
            
             result += base.Save(lineItemKey, bill);
             if (result.IsSuccess)
             {
                 result += this.SaveTradeWasteService(lineItemKey, bill);
             }

             return result;
         }
        #endregion

        #region Private Methods...
        #region Asset TradeWaste...
        private Result ProcessAssetTradeWaste(Bill bill)
        {
            Result result = Result.Success;
            IAccountServiceTWFieldCollection accountServiceTWFields = GetAccountServiceProxy().AccountTWFields;
            IServiceOptions serviceOptions = GetAccountServiceProxy().ServiceOptions;
            List<string> codes = new List<string>();

            // Newest fields come first, so together with the codes list only the most recent valid
            // field counts for each waste type code.
            accountServiceTWFields.SetOrderBy("Effectivedate", OrderByDirection.Descending);
            accountServiceTWFields.MaxRecords = 0;

            foreach (IAccountTWField accountServiceTradeWasteField in accountServiceTWFields)
            {
                string code = accountServiceTradeWasteField.TradeWasteFieldKey.TradeWasteType.Code;
                
                // A field counts only if it overlaps the bill period and its code has not already
                // been taken by a newer field.
                if (this.IsValid(bill, accountServiceTradeWasteField) && !codes.Contains(code))
                {
                    codes.Add(accountServiceTradeWasteField.TradeWasteFieldKey.TradeWasteType.Code);
                    // Under the group rate, a flat charge greater than NullDefault.DoubleDefault
                    // is rounded to two places and added to the flat total instead of usage.
                    // Otherwise usage is TotalBillableUsage times ResultValue, so 100 units at
                    // 0.25 gives 25.
                    if ((serviceOptions.TradeWasteRate == TradeWasteRate.GroupRate) && (accountServiceTradeWasteField.TradeWasteFieldKey.FlatCharge > NullDefault.DoubleDefault))
                    {
                        // Math.Round with two digits rounds midpoints to even by default.
                        this._flatChargeAmount += Convert.ToDecimal(Math.Round(accountServiceTradeWasteField.TradeWasteFieldKey.FlatCharge, 2));
                    }
                    else
                    {
                        result += ProcessTradeWasteType(code, base.TotalBillableUsage * accountServiceTradeWasteField.ResultValue);
                    }
                }
            }
            return result;
        }
        #endregion

        #region Non Asset Trade Waste...
        /// <summary>
        /// Every waste entry of each qualifying account trade waste record adds usage under its
        /// waste type code.
        /// </summary>
        private Result ProcessNonAssetTradeWaste(Bill bill)
        {
            Result result = Result.Success;
            IAccountTradeWasteCollection accountTradeWastes = bill.Account.GetAccountProxy().AccountTradeWastes;

            foreach (IAccountTradeWaste accountTradeWaste in accountTradeWastes)
            {
                if (this.ValidateAccountTradeWaste(accountTradeWaste))
                {
                    foreach (IAccountWaste accountWaste in accountTradeWaste.AccountWastes)
                    {
                        // Setup the billable units. If the net is less than the minimum then bill the minimum else bill the net.
                        double billableUsage = NullDefault.DoubleDefault;
                        // Example: a net of 3 with a minimum of 5 bills 5, and a net of 8 bills 8.
                        if (accountWaste.Net < accountWaste.TradeWasteField.TradeWasteType.MinimumReading)
                        {
                            billableUsage += accountWaste.TradeWasteField.TradeWasteType.MinimumReading;
                        }
                        else
                        {
                            billableUsage += accountWaste.Net;
                        }

                        result += ProcessTradeWasteType(accountWaste.TradeWasteField.TradeWasteType.Code, billableUsage);
                    }
                }
            }
            return result;
        }
        
        /// <summary>ValidateTradeWaste</summary>
        /// <param name="accountTradeWaste">accountTradeWaste.</param>
        /// <returns>True when the trade waste can be billed by this service.</returns>
        public bool ValidateAccountTradeWaste(IAccountTradeWaste accountTradeWaste)
        {
            // A record qualifies when its OutDateTime is set, it is not yet billed, and its
            // account service shares this service's ServiceOptionsKey. Save uses the same check,
            // so it selects the records that pricing used while their state is unchanged.
            bool canTradeWasteByThisService = NullDefault.BoolDefault;
            if ((accountTradeWaste.OutDateTime != NullDefault.DateTimeDefault) && (accountTradeWaste.IsBilled == false) &&
                accountTradeWaste.AccountService.ServiceOptions.ServiceOptionsKey == GetAccountServiceProxy().ServiceOptions.ServiceOptionsKey)
            {
                canTradeWasteByThisService = true;
            }
            return canTradeWasteByThisService;
        }
        #endregion
        
        #region Process Trade Waste..
        /// <summary>IsValid</summary>
        /// <param name="bill">bill</param>
        /// <param name="tradeWasteField">tradeWasteField</param>
        /// <returns>Result.</returns>
        private bool IsValid(Bill bill, IAccountTWField tradeWasteField)
        {
            // True when the field overlaps the bill period: it must start on or before the bill
            // end, and either have no expiry or expire on or after the bill start.
            DateTime computedEffectiveDate = tradeWasteField.EffectiveDate;
            if (computedEffectiveDate.CompareTo(bill.BillToDate) <= 0)
            {
                DateTime computedExpireDate = tradeWasteField.ExpireDate;
                if (computedExpireDate.CompareTo(NullDefault.DateTimeDefault) == 0)
                {
                    return true;
                }
                else
                {
                    if (tradeWasteField.ExpireDate.CompareTo(bill.BillFromDate) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>ProcessTradeWasteType</summary>
        /// <param name="code">code</param>
        /// <param name="billableUsage">billableUsage</param>
        /// <returns>Result.</returns>
        private static Result ProcessTradeWasteType(string code, double billableUsage)
        {
            // Usage is summed per code and stored as a string, so each call parses the existing
            // value first; an existing 10 plus 5 is stored as 15.
            Result result = Result.Success;

            if (BillGenerationContext.RateTableData.WasteTypes.ContainsKey(code))
            {
                billableUsage += BillGenerationContext.RateTableData.WasteTypes[code].CastToDouble();
                BillGenerationContext.RateTableData.WasteTypes[code] = billableUsage.CastToString();
            }
            else
            {
                BillGenerationContext.RateTableData.WasteTypes.Add(code, billableUsage.CastToString());
            }

            return result;
        }

        /// <summary>ProcessTradeWaste</summary>
        /// <returns>Result.</returns>
        private Result ProcessTradeWaste()
        {
            Result result = Result.Success;
            
            // The trade waste rate runs only if some waste type was recorded; the flat charge is
            // added in either case.
            if (BillGenerationContext.RateTableData.WasteTypes.Count > 0)
            {
                result += this.CalculateTradeWasteChargeAmount();
            }

            // Calculate the total line item amount to be billed.
            base.LineItemAmount += this._flatChargeAmount;
            return result;
        }
        #endregion
        #endregion

        #region Save remaining only for the Trade Waste...
        /// <summary>SaveTradeWasteService()</summary>
        /// <param name="lineItemKey">lineItemKey</param>
        /// <param name="bill">bill</param>
        /// <returns>Result</returns>        
        private Result SaveTradeWasteService(long lineItemKey, Bill bill)
        {
            Result result = Result.Success;

            // Only meter-based services on the sample rate reset fields and link samples; every
            // other service, including meter-based group-rate ones, goes through the account trade
            // waste records.
            if (this.IsMeterBased && (this.GetAccountServiceProxy().ServiceOptions.TradeWasteRate == TradeWasteRate.Sample))
            {
                result += this.UpdateAccountTradeWasteFields(bill.AccessUser);
                // Samples are linked only after the field reset succeeds.
                if (result.IsSuccess)
                {
                    result += this.UpdateTradeWasteSamples(bill.AccessUser, lineItemKey);
                }
            }
            else
            {
                IAccountTradeWasteCollection accountTradeWastes = bill.Account.GetAccountProxy().AccountTradeWastes;
                foreach (IAccountTradeWaste tradeWaste in accountTradeWastes)
                {
                    // Every qualifying record is updated even after one fails, and all results are
                    // combined.
                    if (this.ValidateAccountTradeWaste(tradeWaste))
                    {
                        result += this.UpdateAccountTradeWaste(bill.AccessUser, tradeWaste.AccountTradeWasteKey, lineItemKey);
                    }
                }
            }
            return result;
        }

        /// <summary>Resets the result value of the account trade waste fields.</summary>
        /// <param name="accessUser">accessUser.</param>
        /// <returns>Result.</returns>
        private Result UpdateAccountTradeWasteFields(IAccessUser accessUser)
        {
            Result result = Result.Success;

            StringBuilder sqlText    = new StringBuilder();
            DBParameterCollection dBParameters = new DBParameterCollection
            {
                new DBParameter("@AccountServiceKey", this.AccountServiceKey, DbType.Int32),
            };

            // Zeroes RESULTVALUE on every field of this service, so those fields add no usage
            // until their value is set again.
            sqlText.Append(" UPDATE BILLING.ACCOUNTTWFIELD SET RESULTVALUE=0.00");
            sqlText.Append(" WHERE ACCOUNTSERVICEKEY=@AccountServiceKey ");

            result += DatabaseOperations.ExecuteNonSelectQuery(sqlText.ToString(), dBParameters, accessUser);

            return result;
        }
        
        /// <summary>Sets the line item key on the trade waste samples.</summary>
        /// <param name="accessUser">accessUser.</param>
        /// <param name="lineItemKey">lineItemKey.</param>
        /// <returns>Result.</returns>        
        private Result UpdateTradeWasteSamples(IAccessUser accessUser, long lineItemKey)
        {
            Result result = Result.Success;

            StringBuilder sqlText = new StringBuilder();
            DBParameterCollection dBParameters = new DBParameterCollection
            {
                new DBParameter("@AccountServiceKey", this.AccountServiceKey, DbType.Int32),
                new DBParameter("@LineItemKey", lineItemKey, DbType.Int64),
            };

            // Only samples on this service's fields whose LINEITEMKEY is 1 and whose EXCLUDEFLAG
            // condition holds are linked; that condition's SQL comes from the provider's dialect.
            sqlText.Append(" UPDATE BILLING.TRADEWASTESAMPLE SET LINEITEMKEY=@LineItemKey");
            sqlText.Append(" WHERE ACCOUNTTWFIELDKEY IN (SELECT ACCOUNTTWFIELDKEY FROM BILLING.ACCOUNTTWFIELD WHERE ACCOUNTSERVICEKEY=@AccountServiceKey) ");
            sqlText.Append(" AND LINEITEMKEY = 1 ");
            sqlText.Append(" AND " + accessUser.GetProvider().Dialect.RenderUpperExpression("EXCLUDEFLAG", "'N'") + " ");

            result += DatabaseOperations.ExecuteNonSelectQuery(sqlText.ToString(), dBParameters, accessUser);

            return result;
        }
        
        /// <summary>Updates the account trade waste billed flag to Y .</summary>
        /// <param name="accessUser">accessUser.</param>
        /// <param name="accountTradeWasteKey">accountTradeWasteKey.</param>
        /// <param name="lineItemKey">lineItemKey.</param>
        /// <returns>Result.</returns>        
        private Result UpdateAccountTradeWaste(IAccessUser accessUser, int accountTradeWasteKey, long lineItemKey)
        {
            Result result = Result.Success;
            StringBuilder sqlText    = new StringBuilder();
            DBParameterCollection dBParameters = new DBParameterCollection
            {
                new DBParameter("@LineItemKey", lineItemKey, DbType.Int64),
                new DBParameter("@AccountTradeWasteKey", accountTradeWasteKey, DbType.Int32),
            };

            // Sets the billed flag and links the record to the line item in one statement.
            sqlText.Append(" UPDATE BILLING.ACCOUNTTRADEWASTE SET BILLEDFLAG='Y', LINEITEMKEY=@LineItemKey");
            sqlText.Append(" WHERE ACCOUNTTRADEWASTEKEY=@AccountTradeWasteKey");

            result += DatabaseOperations.ExecuteNonSelectQuery(sqlText.ToString(), dBParameters, accessUser);

            return result;
        }
        #endregion
    }
}
