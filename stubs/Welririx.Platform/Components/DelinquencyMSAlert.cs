// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Correspondence;

namespace Welririx.Platform.Components
{
    /// <summary>A alert action of a milestone (BILLING.DELINQUENCYMSALERT).</summary>
    public class DelinquencyMSAlert : DelinquencyMSAction, IDelinquencyMSAlert
    {
        public DelinquencyMSAlert(IAccessUser user, DataRow row) : base(user, row)
        {
            var definition = QueryRow("SELECT * FROM BILLING.ALERTDEFN WHERE ALERTDEFNKEY = @Key", P("Key", row["ALERTKEY"]));
            Alert = new AlertDefinition { AlertKey = Converter.CastToInt(row["ALERTKEY"]) };
            if (definition != null)
            {
                Alert.EffectiveDate = Converter.CastToDateTime(definition["EFFDATE"]);
                Alert.ExpireDate = Converter.CastToDateTime(definition["EXPDATE"]);
            }
            Reason = new CodeReference { Code = Converter.CastToString(row["REASON"]) };
        }

        public AlertDefinition Alert { get; private set; }
        public CodeReference Reason { get; private set; }
    }
}
