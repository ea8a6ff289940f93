// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.CDBProcsLib
{
    /// <summary>Message numbers of the database procedures library.</summary>
    public enum CDBMessages : long
    {
        KD_UNEXPECTED_ERR = 1
    }
}
