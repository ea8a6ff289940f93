// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.AccessControl
{
    /// <summary>The employee an access user stands for.</summary>
    public class Employee
    {
        public string EmployeeID { get; set; }
    }
}
