// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data
{
    /// <summary>The database vendor. Every Oracle spelling is one value, every SQL Server spelling another.</summary>
    public enum PlatformVendor
    {
        Oracle = 1,
        OracleNet = 1,
        Oracle8i9i10g = 1,
        SqlServer = 2,
        SQLSERVER = 2,
        SQLServer = 2,
        MSSQL = 2,
        SQLServer2000 = 2
    }
}
