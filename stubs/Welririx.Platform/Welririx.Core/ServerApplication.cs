// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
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

        /// <summary>
        /// Evaluates a formula (event handler) with its arguments. Formulas are scripts of the
        /// server that the stand-in does not hold, so a formula cannot be evaluated here.
        /// </summary>
        public static Result InvokeSpecificEvent(Welririx.Billing.IEventHandler eventHandler, IAccessUser user, ref object returnValue, object[] arguments)
        {
            return new Result(typeof(ServerApplication), 1, ResultSeverity.Error, "Formula " + eventHandler.HandlerKey + " cannot be evaluated: formulas are not part of the stand-in");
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

        public static object NewComponent(string typeName, IAccessUser user)
        {
            var type = Assemblies().Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null);
            if (type == null)
                throw new TypeLoadException("No component " + typeName);
            return Create(type, user);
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

        private static Assembly[] Assemblies()
        {
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "Welririx.*.dll"))
            {
                var name = AssemblyName.GetAssemblyName(file);
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name.Name))
                    Assembly.Load(name);
            }
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name.StartsWith("Welririx")).ToArray();
        }
    }
}
