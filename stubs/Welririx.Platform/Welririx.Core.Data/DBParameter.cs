// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;

namespace Welririx.Core.Data
{
    /// <summary>A named SQL parameter, written @Name in the SQL text.</summary>
    public class DBParameter
    {
        public DBParameter(string name, DbType dbType)
            : this(name, DBNull.Value, dbType)
        {
        }

        public DBParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public DBParameter(string name, object value, DbType dbType)
            : this(name, value)
        {
            DbType = dbType;
        }

        /// <summary>Where the parameter goes: a stored procedure's parameter or a statement's.</summary>
        public enum ParameterDestination
        {
            Statement = 0,
            Stored = 1,
            Procedure = Stored
        }

        public string Name { get; set; }

        public string ParameterName { get { return Name; } set { Name = value; } }

        public ParameterDestination Destination { get; set; }
        public object Value { get; set; }
        public DbType? DbType { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }
}
