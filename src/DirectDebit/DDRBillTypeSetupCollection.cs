/*
 * Loads the bill-type direct-debit setup rows into DDRBillTypeSetup objects and keeps them in list
 * order and by the text of each bill type key. LoadDDBillTypeSetup builds a SELECT DISTINCT over
 * the setup table, optionally filtered to one bill type, and runs it through the process helper.
 * It turns each returned row with a key above 1 into a setup object. Failures are reported in the
 * returned Result rather than thrown, and the helper is told when the method starts and ends.
 */
using System;
using System.Data;
using System.Text;

using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

using Welririx.Billing.BillingCommon;
namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRBillTypeSetupCollection : DDRCollection<DDRBillTypeSetup>
    {
        private DDRProcessHelper m_objDDRHelper = null;
        public DDRBillTypeSetupCollection()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRBillTypeSetupCollection");
        }

        /// <summary>
        /// A repeated bill type key makes Dictionary.Add throw ArgumentException after the list
        /// append. The loader swallows that exception, so a duplicate row stays in the list while
        /// the lookup keeps the first one.
        /// </summary>
        public override void Add(DDRBillTypeSetup p_objBillTypeSetup)
        {
            this.BaseList.Add(p_objBillTypeSetup);
            this.DictionaryObject.Add(p_objBillTypeSetup.BillTypeKey.ToString(), p_objBillTypeSetup);
        }

        public Welririx.Core.Result LoadDDBillTypeSetup(int p_nBillTypeKey, IAccessUser p_objUser)
        {
            Result oResult = Result.Success;
            m_objDDRHelper.PublishMethodStart("LoadDDBillTypeSetup");

            StringBuilder sb = new StringBuilder();
            DataSet oDs = new DataSet();

            sb.Append("SELECT DISTINCT ");
            sb.Append(" BILLTYPEDIRECTDEBITSETUP.BILLTYPEKEY AS BILLTYPEKEY");
            sb.Append(" ,BILLTYPEDIRECTDEBITSETUP.EXTRACTAMOUNTCRITERIA AS EXTRACTAMOUNTCRITERIA");
            sb.Append(" ,BILLTYPEDIRECTDEBITSETUP.COMBINEAMOUNT AS COMBINEAMOUNT");
            sb.Append(" ,BILLTYPEDIRECTDEBITSETUP.REFRESHEXTRACTAMOUNT AS REFRESHEXTRACTAMOUNT");
            sb.Append(" ,BILLTYPEDIRECTDEBITSETUP.MAXAMOUNT AS BILLTYPEMAXIMUMAMOUNT"); 

            sb.Append(" FROM BILLING.BILLTYPEDIRECTDEBITSETUP BILLTYPEDIRECTDEBITSETUP");

            // A key of 1 or less adds no WHERE clause, so every setup row is read. For example, 0
            // loads all bill types and 7 loads only type 7.
            if (p_nBillTypeKey > 1)
            {
                sb.Append(" WHERE BILLTYPEDIRECTDEBITSETUP.BILLTYPEKEY = " + p_nBillTypeKey);
            }

            oResult += m_objDDRHelper.ExecuteSelectQuery(sb.ToString(), p_objUser, ref oDs);
            // When the query fails, no rows are read; the method goes straight to PublishMethodEnd
            // and returns that Result, leaving the collection unchanged.
            if (oResult.IsSuccess)
            {
                if (oDs != null && oDs.Tables.Count > 0 && oDs.Tables[0].Rows.Count > 0)
                {
                    try
                    {
                        DataRow r;

                        int nBillTypeKey;
                        DDRBillTypeSetup objBillTypeSetup;

                        for (int i = 0; i < oDs.Tables[0].Rows.Count; i++)
                        {
                            r = oDs.Tables[0].Rows[i];
                            nBillTypeKey = Converter.CastToInt(r["BILLTYPEKEY"]);

                            objBillTypeSetup = new DDRBillTypeSetup(nBillTypeKey);
                            if (objBillTypeSetup != null)
                            {
                                // Rows whose key is 1 or less are skipped, even when the whole
                                // table was read.
                                if (nBillTypeKey > 1)
                                {

                                    objBillTypeSetup.BillTypeKey = nBillTypeKey;
                                    // A DBNull column becomes an empty string through
                                    // DBNull.ToString, so the criteria setter does not receive
                                    // null from a row.
                                    objBillTypeSetup.ExtractAmountCriteria = ConvertNullToString(r["EXTRACTAMOUNTCRITERIA"]);
                                    if (r["BILLTYPEMAXIMUMAMOUNT"] != null && r["BILLTYPEMAXIMUMAMOUNT"] != DBNull.Value)
                                        objBillTypeSetup.MaximumAmount = Convert.ToDecimal(r["BILLTYPEMAXIMUMAMOUNT"]);
                                    // Compared after upper-casing, so Y or y turns the switch on.
                                    // Any other value, including an empty column, turns it off.
                                    if (ConvertNullToString(r["COMBINEAMOUNT"]).ToUpper() == "Y")
                                        objBillTypeSetup.IsCombineBillAmountOfSameAccount = true;
                                    else
                                        objBillTypeSetup.IsCombineBillAmountOfSameAccount = false;
                                    if (ConvertNullToString(r["REFRESHEXTRACTAMOUNT"]).ToUpper() == "Y")
                                        objBillTypeSetup.IsRefreshExtractAmount = true;
                                    else
                                        objBillTypeSetup.IsRefreshExtractAmount = false;

                                    if (oResult.IsSuccess)
                                    {
                                        try
                                        {
                                            // Any exception from Add, such as one for a duplicate
                                            // key, is dropped, and the row is left out of the
                                            // lookup.
                                            this.Add(objBillTypeSetup);
                                        }
                                        catch
                                        {

                                        }
                                    }
                                }

                            }
                            else
                            {
                                oResult += new Result(this, 2519980L, ResultSeverity.FatalError, "Unable to Load Component DDRBillTypeSetup in DDRBillTypeSetup:LoadDDBillTypeSetup().");
                            }
                        }

                    }
                    catch (Exception exp)
                    {
                        oResult += new Result(this, 1364998L, ResultSeverity.FatalError,
                                 " Error occurred in LoadDDBillTypeSetup ", exp);

                    }
                }

            }

            m_objDDRHelper.PublishMethodEnd(oResult, "LoadDDBillTypeSetup");

            return oResult;
        }

        /// <summary>
        /// Returns the value's text, or NullDefault.StringDefault for a null reference. DataRow
        /// values for null columns are DBNull rather than null, so they take the ToString branch.
        /// </summary>
        private string ConvertNullToString(object p_objValue)
        {
            string p_sValue;

            p_sValue = NullDefault.StringDefault;

            if (p_objValue != null)
            {
                p_sValue = p_objValue.ToString();
            }

            return p_sValue;
        }

    }
}
