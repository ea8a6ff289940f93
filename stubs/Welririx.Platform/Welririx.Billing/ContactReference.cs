// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>A contact and its e-mail address.</summary>
    public class ContactReference
    {
        public string EMailAddress { get; set; }
    }
}
