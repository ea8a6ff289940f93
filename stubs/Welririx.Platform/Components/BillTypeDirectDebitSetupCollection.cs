// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>The direct-debit setups of all bill types (key 1, the "none" row, excluded).</summary>
    public class BillTypeDirectDebitSetupCollection : Component, IBillTypeDirectDebitSetupCollection
    {
        private readonly List<IBillTypeDirectDebitSetup> _setups = new List<IBillTypeDirectDebitSetup>();

        public BillTypeDirectDebitSetupCollection(IAccessUser user) : base(user)
        {
        }

        public Result Load()
        {
            _setups.Clear();
            try
            {
                foreach (DataRow row in Query("SELECT BILLTYPEKEY, EXTRACTAMOUNTCRITERIA, REFRESHEXTRACTAMOUNT FROM BILLING.BILLTYPEDIRECTDEBITSETUP WHERE BILLTYPEKEY > 1 ORDER BY BILLTYPEKEY").Rows)
                {
                    var setup = new BillTypeDirectDebitSetup(UserInfo);
                    setup.BillType.BillTypeKey = Converter.CastToInt(row["BILLTYPEKEY"]);
                    setup.ExtractAmountCriteria = Converter.CastToString(row["EXTRACTAMOUNTCRITERIA"]);
                    setup.RefreshExtractAmount = Converter.StringToBoolean(row["REFRESHEXTRACTAMOUNT"]);
                    _setups.Add(setup);
                }
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Bill type direct-debit setups not loaded", e);
            }
        }

        public IEnumerator<IBillTypeDirectDebitSetup> GetEnumerator()
        {
            return _setups.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
