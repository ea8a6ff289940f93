// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Core.AccessControl
{
    /// <summary>
    /// The access user: a name and a provider of its own. It is also a component, so batch flags
    /// can be set on it. No server licence is ever purchased here: every licence check refuses.
    /// </summary>
    public class AccessUser : IAccessUser, IComponent, IReadOnlyComponent
    {
        public AccessUser(CDBProvider provider, string userName)
        {
            UsersDefaultProvider = provider;
            UserName = userName;
        }

        /// <summary>The employee the user signs in as (its ID is the user name).</summary>
        public Employee Employee { get { return new Employee(UserName); } }

        public Result BeginTransaction(string name)
        {
            return UsersDefaultProvider.BeginTransaction(name);
        }

        public Result CommitTransaction(string name)
        {
            return UsersDefaultProvider.Commit(name);
        }

        public Result RollBackTransaction(string name)
        {
            return UsersDefaultProvider.Rollback(name);
        }

        public string UserName { get; set; }
        public CDBProvider UsersDefaultProvider { get; private set; }
        public ComponentBatchFlags BatchFlags { get; set; }
        public IAccessUser UserInfo { get { return this; } set { } }

        public T NewComponent<T>()
        {
            return ServerApplication.NewComponent<T>(this);
        }

        public CDBProvider GetProvider()
        {
            return UsersDefaultProvider;
        }

        public bool HasPurchasedServerLicense(string licenseName)
        {
            return false;
        }

        /// <summary>The user exists as soon as it has a name and a provider.</summary>
        public Result Load()
        {
            return string.IsNullOrEmpty(UserName) ? new Result(this, 1, ResultSeverity.Error, "No user name") : Result.Success;
        }

        public Result Login(System.Security.Principal.WindowsIdentity identity)
        {
            return Result.Success;
        }
    }
}
