// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.AccessControl
{
    /// <summary>The employee a user works as; the batch user's employee id is its user name.</summary>
    public class Employee
    {
        public Employee(string employeeId)
        {
            EmployeeID = employeeId;
        }

        public string EmployeeID { get; private set; }
    }
}
