// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;
using Welririx.Billing;
using Welririx.Core;

namespace Welririx.Platform.Components
{
    /// <summary>The payments of one batch (BILLING.PAYMENT), a page at a time in key order.</summary>
    public class PaymentCollection : Component, IPaymentCollection
    {
        private readonly PaymentBatch _batch;
        private DataTable _page = new DataTable();

        internal PaymentCollection(PaymentBatch batch) : base(batch.UserInfo)
        {
            _batch = batch;
            StartRecord = 1;
        }

        public int StartRecord { get; set; }
        public int MaxRecords { get; set; }
        public bool AutoPage { get; set; }
        public int Count { get { return _page.Rows.Count; } }

        internal DataRowCollection Rows { get { return _page.Rows; } }

        /// <summary>Loads maxRecords payments from the 1-based startRecord on; returns how many came.</summary>
        public int LoadPage(int startRecord, int maxRecords)
        {
            StartRecord = startRecord;
            MaxRecords = maxRecords;
            _page = Query("SELECT PAYKEY, ACCOUNTKEY, AMOUNT FROM BILLING.PAYMENT WHERE BATCHKEY = @Key ORDER BY PAYKEY LIMIT @Max OFFSET @Skip",
                P("Key", _batch.BatchKey), P("Max", Math.Max(maxRecords, 0)), P("Skip", Math.Max(startRecord, 1) - 1));
            return _page.Rows.Count;
        }

        public int GetTotalCount()
        {
            return Converter.CastToInt(Scalar("SELECT COUNT(*) FROM BILLING.PAYMENT WHERE BATCHKEY = @Key", P("Key", _batch.BatchKey)));
        }
    }
}
