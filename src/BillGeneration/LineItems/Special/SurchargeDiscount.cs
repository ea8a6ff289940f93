/*
 * Holds the settings of one surcharge or discount for a bill type: its surcharge key, line item
 * setup key and condition formula key, plus an untyped OnApplyLineItemSetups list. The bill type
 * and the list reference are fixed at construction, and the list starts empty for callers to fill.
 */
using Welririx.Billing.BatchProcesses.BillGeneration.Common;

namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems.Special
{
    public class SurchargeDiscount
    {
        private readonly BillType _billType;

        private readonly System.Collections.ArrayList _onApplyLineItemSetup;

        public BillType BillType
        {
            get { return _billType; }
        }

        public int SurchargeKey
        {
            get;
            set;
        }

        public int SurchargeLineItemSetupKey
        {
            get;
            set;
        }

        public System.Collections.ArrayList OnApplyLineItemSetups
        {
            get { return _onApplyLineItemSetup; }
        }

        public int SurchargeConditionFormulaKey
        {
            get;
            set;
        }

        public SurchargeDiscount(BillType billType)
        {
            _billType = billType;
            _onApplyLineItemSetup = new System.Collections.ArrayList();
        }
    }
}
