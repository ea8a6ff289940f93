// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using Welririx.Billing;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Security;

namespace Welririx.Core
{
    /// <summary>
    /// The server's component factory: NewComponent creates the one concrete class that
    /// implements the asked type in the loaded assemblies (the batch-process library included).
    /// </summary>
    public static class ServerApplication
    {
        private static readonly ConcurrentDictionary<Type, Type> Implementations = new ConcurrentDictionary<Type, Type>();

        public static SysConfig SysConfig { get; } = new SysConfig();

        /// <summary>The server's configuration sections.</summary>
        public static ConfigContext ConfigContext { get; } = new ConfigContext();

        /// <summary>The server's localised strings.</summary>
        public static Strings Strings { get; } = new Strings();

        /// <summary>The provider of that name: the project's database (there is one).</summary>
        public static Result GetProvider(string name, out Data.CDBProvider provider)
        {
            provider = new Data.CDBProvider(Data.ConnectionSettings.ConnectionString);
            return Result.Success;
        }

        /// <summary>A new, still nameless user on the provider.</summary>
        public static Result NewUserComponent(Data.CDBProvider provider, ref IAccessUser user)
        {
            user = new AccessUser(provider, null);
            return Result.Success;
        }

        /// <summary>
        /// Runs the formula a setting points to, as the current user; key 1 (none) gives the
        /// type's default.
        /// </summary>
        public static Result InvokeSpecificEvent<T>(IEventHandler handler, out T value, params object[] arguments)
        {
            value = default(T);
            if (handler == null || handler.HandlerKey <= 1)
                return Result.Success;
            object result;
            var outcome = Invoke(handler, UserSecurityService.CurrentUser, arguments, out result);
            if (outcome.IsSuccess && result != null && result != DBNull.Value)
                value = (T)System.Convert.ChangeType(result, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            return outcome;
        }

        public static DateTime GetDateNow()
        {
            return DateTime.Now;
        }

        public static DateTime GetDateToday()
        {
            return DateTime.Today;
        }

        public static T NewComponent<T>()
        {
            return NewComponent<T>(UserSecurityService.CurrentUser);
        }

        public static T NewComponent<T>(IAccessUser user)
        {
            return (T)Create(Implementations.GetOrAdd(typeof(T), FindImplementation), user);
        }

        public static T NewReadOnlyComponent<T>(IAccessUser user)
        {
            return NewComponent<T>(user);
        }

        /// <summary>Runs the formula of the handler with the arguments; returnValue is the value it gives (null for none).</summary>
        public static Result InvokeSpecificEvent(IEventHandler handler, IAccessUser user, ref object returnValue, object[] arguments)
        {
            object value;
            var result = Invoke(handler, user, arguments, out value);
            returnValue = value;
            return result;
        }

        /// <summary>Runs a journal formula for an account transaction; result is the value it gives.</summary>
        public static Result InvokeSpecificEvent(IEventHandler handler, IAccessUser user, out object result, IAccount account, IAccountTransaction transaction)
        {
            return Invoke(handler, user, new object[] { account, transaction }, out result);
        }

        /// <summary>Runs a journal formula for a deposit transaction; result is the value it gives.</summary>
        public static Result InvokeSpecificEvent(IEventHandler handler, IAccessUser user, out object result, IAccount account, IDepositTransaction transaction)
        {
            return Invoke(handler, user, new object[] { account, transaction }, out result);
        }

        private static Result Invoke(IEventHandler handler, IAccessUser user, object[] arguments, out object result)
        {
            result = null;
            if (handler == null || handler.Event == null)
                return new Result(null, 1, ResultSeverity.Error, "No formula to invoke");
            return handler.Event.Invoke(user, arguments, out result);
        }

        /// <summary>
        /// The component of that name: a class of that full name, or else the component of the
        /// business interface the name stands for (Welririx.Billing.PaymentBatch: IPaymentBatch).
        /// </summary>
        public static object NewComponent(string typeName, IAccessUser user)
        {
            var type = FindType(typeName);
            if (type == null)
            {
                // A moniker such as "Welririx.Billing.Payment" names the component by its
                // interface "Welririx.Billing.IPayment": create that interface's implementation.
                int dot = typeName.LastIndexOf('.');
                var contract = FindType(typeName.Substring(0, dot + 1) + "I" + typeName.Substring(dot + 1));
                if (contract == null || !contract.IsInterface)
                    throw new TypeLoadException("No component " + typeName);
                type = Implementations.GetOrAdd(contract, FindImplementation);
            }
            return Create(type, user);
        }

        private static Type FindType(string typeName)
        {
            return Assemblies().Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null);
        }

        private static object Create(Type type, IAccessUser user)
        {
            user = user ?? UserSecurityService.CurrentUser;
            var withUser = type.GetConstructor(new[] { typeof(IAccessUser) });
            object component = withUser != null ? withUser.Invoke(new object[] { user }) : Activator.CreateInstance(type, true);
            var asComponent = component as IComponent;
            if (withUser == null && asComponent != null)
                asComponent.UserInfo = user;
            return component;
        }

        private static Type FindImplementation(Type wanted)
        {
            if (!wanted.IsInterface && !wanted.IsAbstract)
                return wanted;
            var found = Assemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && wanted.IsAssignableFrom(t))
                .ToList();
            if (found.Count == 0)
                throw new TypeLoadException("No component implements " + wanted.FullName);
            // The most derived one wins where one implementation extends another.
            return found.FirstOrDefault(t => !found.Any(o => o != t && t.IsAssignableFrom(o))) ?? found[0];
        }

        /// <summary>The Welririx assemblies beside the program, loaded once.</summary>
        private static readonly Lazy<Assembly[]> LoadedAssemblies = new Lazy<Assembly[]>(() =>
        {
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "Welririx.*.dll"))
            {
                var name = AssemblyName.GetAssemblyName(file);
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name.Name))
                    Assembly.Load(name);
            }
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name.StartsWith("Welririx")).ToArray();
        });

        private static Assembly[] Assemblies()
        {
            return LoadedAssemblies.Value;
        }
    }
}
