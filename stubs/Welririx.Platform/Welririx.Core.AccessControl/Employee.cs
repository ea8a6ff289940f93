// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.AccessControl
{
    /// <summary>The employee a user signs as.</summary>
    public class Employee
    {
        public Employee()
        {
        }

        public Employee(string employeeId)
        {
            EmployeeID = employeeId;
        }

        public string EmployeeID { get; set; }

        public override string ToString()
        {
            return EmployeeID;
        }
    }
}
