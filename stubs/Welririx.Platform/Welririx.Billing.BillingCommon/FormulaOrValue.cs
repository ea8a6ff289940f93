// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing.BillingCommon
{
    /// <summary>Whether a setting comes from a formula or a value, stored as one character.</summary>
    public enum FormulaOrValue
    {
        Value = 'V',
        Formula = 'F'
    }
}
