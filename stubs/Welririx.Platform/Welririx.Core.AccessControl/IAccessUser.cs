// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Data;

namespace Welririx.Core.AccessControl
{
    /// <summary>The signed-in user a process runs as, with its database provider.</summary>
    public interface IAccessUser : IAccessUserBase
    {
        new string UserName { get; set; }
        T NewComponent<T>();
        CDBProvider UsersDefaultProvider { get; }
        Welririx.Core.Business.ComponentBatchFlags BatchFlags { get; set; }
        Employee Employee { get; }
        CDBProvider GetProvider();
        bool HasPurchasedServerLicense(string licenseName);

        /// <summary>Named transactions nested on the user's provider: the outermost commit commits.</summary>
        Result BeginTransaction(string name);
        Result CommitTransaction(string name);
        Result RollBackTransaction(string name);
        Result Login(System.Security.Principal.WindowsIdentity identity);
    }
}
