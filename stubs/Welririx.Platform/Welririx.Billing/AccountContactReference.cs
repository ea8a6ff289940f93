// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>An account's contact, by key (1 = none).</summary>
    public class AccountContactReference
    {
        public int AccountContactKey { get; set; } = 1;
        public ContactReference Contact { get; } = new ContactReference();
    }
}
