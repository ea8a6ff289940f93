// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Core
{
    /// <summary>
    /// The script of a formula (CORE.EVENTHANDLER.SCRIPT): a query that returns one value. It runs
    /// with the arguments it is invoked with as parameters: each whole-number, decimal, text or
    /// date property of an argument under its own name (@AccountKey, @TransactionNumber, ...),
    /// and an argument of such a type itself as @Arg0, @Arg1, ...
    /// </summary>
    public class FormulaEvent
    {
        private readonly object _sync = new object();
        private readonly int _handlerKey;
        private readonly IAccessUser _user;
        private string _script;

        internal FormulaEvent(int handlerKey, IAccessUser user)
        {
            _handlerKey = handlerKey;
            _user = user;
        }

        public Result Load()
        {
            lock (_sync)
            {
                try
                {
                    _script = Converter.CastToString(_user.GetProvider().Scalar(
                        "SELECT SCRIPT FROM CORE.EVENTHANDLER WHERE HANDLERKEY = @Key", new[] { new DBParameter("Key", _handlerKey) }));
                    return _script.Length == 0 ? new Result(this, 1, ResultSeverity.Error, "Formula " + _handlerKey + " has no script") : Result.Success;
                }
                catch (Exception e)
                {
                    return new Result(this, 1, ResultSeverity.Error, "Formula " + _handlerKey + " not loaded", e);
                }
            }
        }

        internal Result Invoke(IAccessUser user, object[] arguments, out object value)
        {
            value = null;
            var result = _script == null ? Load() : Result.Success;
            if (result.HasFailed)
                return result;
            try
            {
                var parameters = new Dictionary<string, DBParameter>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; arguments != null && i < arguments.Length; i++)
                {
                    var argument = arguments[i];
                    if (argument == null)
                        continue;
                    if (IsScalar(argument.GetType()))
                        parameters["Arg" + i] = new DBParameter("Arg" + i, argument);
                    else
                        foreach (var property in argument.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsScalar(p.PropertyType)))
                            parameters[property.Name] = new DBParameter(property.Name, property.GetValue(argument));
                }
                value = (user ?? _user).GetProvider().Scalar(_script, parameters.Values);
                if (value == DBNull.Value)
                    value = null;
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 2, ResultSeverity.Error, "Formula " + _handlerKey + " failed", e);
            }
        }

        private static bool IsScalar(Type type)
        {
            return type == typeof(int) || type == typeof(long) || type == typeof(decimal) || type == typeof(string) || type == typeof(DateTime);
        }
    }
}
