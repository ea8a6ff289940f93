using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Host
{
    /// <summary>
    /// The start of every job, as the billing server starts them:
    /// host &lt;process&gt; &lt;key&gt; [workers]. It reads the connection setting, creates the
    /// access user, and runs the process's method of Jobs (one file a process): that loads the
    /// run record of the key, hands it to the process's generator, calls Generate and prints the
    /// run's figures. The result is printed last.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var processes = typeof(Jobs).GetMethods(BindingFlags.Public | BindingFlags.Static).Select(m => m.Name.ToLowerInvariant()).OrderBy(n => n).ToList();
            string usage = "usage: host <" + string.Join("|", processes) + "> <key> [workers]";
            int key;
            short workers = 1;
            if (args.Length < 2 || !processes.Contains(args[0].ToLowerInvariant()) || !int.TryParse(args[1], out key)
                || (args.Length > 2 && !short.TryParse(args[2], out workers)))
            {
                Console.Error.WriteLine(usage);
                return 2;
            }

            try
            {
                var job = typeof(Jobs).GetMethods().First(m => m.Name.ToLowerInvariant() == args[0].ToLowerInvariant());
                var result = (Result)job.Invoke(null, new object[] { CreateUser(), key, workers, Console.Out });
                Console.WriteLine("Result: " + result);
                return result.IsSuccess ? 0 : 1;
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine("error: " + (e.InnerException is ResultException ? ((ResultException)e.InnerException).Result.Description : e.InnerException.Message));
                return 1;
            }
        }

        public static IAccessUser CreateUser()
        {
            return WelririxUtilities.CreateAccessUser(new CDBProvider(ConnectionSettings.ConnectionString), "BATCH");
        }
    }
}
