/*
 * Holds a run's extract-date groups, keyed by ExtractDate.ToShortDateString().
 */
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.AccessControl;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public class DDRExtractDateCollection : DDRCollection<DDRExtractDate>
    {
        private DDRProcessHelper m_objDDRHelper = null;
        public DDRExtractDateCollection()
        {
            m_objDDRHelper = new DDRProcessHelper("DDRExtractDateCollection");
        }
        public override void Add(DDRExtractDate p_objExtractDate)
        {
            this.BaseList.Add(p_objExtractDate);
            // The short date string follows the current culture and drops the time. Two entries on
            // the same calendar day therefore share a key, and the second Add throws
            // ArgumentException.
            this.DictionaryObject.Add(p_objExtractDate.ExtractDate.ToShortDateString(), p_objExtractDate);
        }
    }
}
