// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A source code of a table of BILLING (CODE, DESCRIPTION); LoadByKey finds it by code.</summary>
    public abstract class SourceCode : Component
    {
        private readonly string _table;
        private readonly string _name;

        protected SourceCode(IAccessUser user, string table, string name) : base(user)
        {
            _table = table;
            _name = name;
        }

        public string Code { get; set; }
        public string Description { get; set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT DESCRIPTION FROM " + _table + " WHERE CODE = @Code", P("Code", Code));
            if (row == null)
                return Result.NoDataFound;
            Description = Converter.CastToString(row["DESCRIPTION"]);
            return Result.Success;
        }

        public Result Add()
        {
            try
            {
                Execute("INSERT INTO " + _table + " (CODE, DESCRIPTION) VALUES (@Code, @Description)", P("Code", Code), P("Description", Description ?? Code));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, _name + " " + Code + " not added", e);
            }
        }
    }
}
