// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Core.AccessControl
{
    /// <summary>
    /// The access user: a name and a provider of its own. It is also a component, so batch flags
    /// can be set on it. No server licence is ever purchased here: every licence check refuses.
    /// </summary>
    public class AccessUser : IAccessUser, IComponent
    {
        public AccessUser(CDBProvider provider, string userName)
        {
            UsersDefaultProvider = provider;
            UserName = userName;
        }

        public string UserName { get; private set; }
        public CDBProvider UsersDefaultProvider { get; private set; }
        public ComponentBatchFlags BatchFlags { get; set; }
        public IAccessUser UserInfo { get { return this; } set { } }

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
    }
}
