// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Core.Data;
using Welririx.Core.Security;

namespace Welririx.Core.ConfigurationNew.Derived.Billing
{
    /// <summary>The billing section's items: named lists of ID/value types.</summary>
    public class BillingConfigItems
    {
        public TypesConfigElement GetTypesElement(string name)
        {
            var element = new TypesConfigElement(name);
            var rows = UserSecurityService.CurrentUser.GetProvider().Query(
                "SELECT ID, VALUE FROM BILLING.CONFIGTYPE WHERE ELEMENTNAME = @Name ORDER BY ID", new[] { new DBParameter("Name", name) });
            foreach (DataRow row in rows.Rows)
                element.Types.Add(new TypeConfigElement(Converter.CastToString(row["ID"]), Converter.CastToString(row["VALUE"])));
            return element;
        }
    }
}
