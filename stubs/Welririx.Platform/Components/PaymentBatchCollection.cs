// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    public class PaymentBatchCollection : Component, IPaymentBatchCollection
    {
        private readonly List<IPaymentBatch> _batches = new List<IPaymentBatch>();

        public PaymentBatchCollection(IAccessUser user) : base(user)
        {
        }

        public int Count { get { return _batches.Count; } }

        public object this[int index] { get { return _batches[index]; } }

        public void Remove(object batch)
        {
            _batches.Remove(batch as IPaymentBatch);
        }

        /// <summary>The batches open for posting (not posted yet), in key order.</summary>
        public Result Load()
        {
            _batches.Clear();
            foreach (DataRow row in Query("SELECT BATCHKEY, SCHEDULEKEY FROM BILLING.PAYBATCH WHERE POSTFLAG = 'N' ORDER BY BATCHKEY").Rows)
            {
                var batch = new PaymentBatch(UserInfo) { BatchKey = Converter.CastToInt(row["BATCHKEY"]) };
                batch.ScheduleId.ScheduleKey = Converter.CastToInt(row["SCHEDULEKEY"]);
                _batches.Add(batch);
            }
            return Result.Success;
        }
    }
}
