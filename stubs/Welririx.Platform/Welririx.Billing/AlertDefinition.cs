// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Billing
{
    /// <summary>An alert definition (BILLING.ALERTDEFN): its key and its dates.</summary>
    public class AlertDefinition
    {
        public int AlertKey { get; set; } = 1;
        public DateTime EffectiveDate { get; set; }
        public DateTime ExpireDate { get; set; }
    }
}
