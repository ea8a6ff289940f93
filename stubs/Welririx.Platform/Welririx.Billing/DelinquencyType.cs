// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>The kind of delinquency record; a bill delinquency is the key-1 "none" of a new record.</summary>
    public enum DelinquencyType
    {
        Bill = 1
    }
}
