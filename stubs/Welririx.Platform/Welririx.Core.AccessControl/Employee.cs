// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.AccessControl
{
    /// <summary>An employee, named by its ID.</summary>
    public class Employee
    {
        public string EmployeeID { get; set; }
    }
}
