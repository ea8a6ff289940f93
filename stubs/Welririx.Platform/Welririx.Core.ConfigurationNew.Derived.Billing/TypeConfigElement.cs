// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.ConfigurationNew.Derived.Billing
{
    /// <summary>One configured type: its ID and value.</summary>
    public class TypeConfigElement
    {
        public TypeConfigElement(string id, string value)
        {
            ID = id;
            Value = value;
        }

        public string ID { get; private set; }
        public string Value { get; private set; }
    }
}
