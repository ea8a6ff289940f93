// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A payment batch (BILLING.PAYBATCH). Add gives it the next key of BILLING.ZEQ_PAYBATCH and
    /// the number AutoGeneratePrefix + key; it starts open (BATCHSTAT 'O') and unposted (POSTFLAG 'N').
    /// </summary>
    public class PaymentBatch : Component, IPaymentBatch
    {
        public PaymentBatch(IAccessUser user) : base(user)
        {
            Source = new PayBatchSource(user);
            DirectDebitRun = new DirectDebitRun(user);
            AutoGeneratePrefix = string.Empty;
        }

        public int BatchKey { get; set; }
        public string AutoGeneratePrefix { get; set; }
        public bool IsAutoPost { get; set; }
        public IPayBatchSource Source { get; private set; }
        public IDirectDebitRun DirectDebitRun { get; private set; }
        public DateTime FromDateTime { get; set; }
        public string Description { get; set; }

        public Result Add()
        {
            try
            {
                int key = Converter.CastToInt(Scalar("SELECT BILLING.ZEQ_PAYBATCH.NEXTVAL FROM DUAL"));
                Execute("INSERT INTO BILLING.PAYBATCH (BATCHKEY, BATCHNO, SOURCECODE, AUTOPOSTFLAG, DIRECTDEBITRUNKEY, BATCFROMDTTM, DESCRIPTION, BATCHCT, BATCHAMT, BATCHSTAT, POSTFLAG, RDYPSTFLAG) " +
                    "VALUES (@Key, @Number, @Source, @AutoPost, @Run, @From, @Description, 0, 0, 'O', 'N', 'N')",
                    P("Key", key), P("Number", AutoGeneratePrefix + key), P("Source", Source.Code), P("AutoPost", IsAutoPost ? "Y" : "N"),
                    P("Run", DirectDebitRun.DirectDebitRunKey), P("From", FromDateTime), P("Description", Description));
                BatchKey = key;
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Payment batch not added", e);
            }
        }
    }
}
