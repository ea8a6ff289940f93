// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;

namespace Welririx.Core.Data
{
    /// <summary>The .NET type of a database type.</summary>
    public static class TypeConverter
    {
        public static Type ToNetType(DbType? dbType)
        {
            switch (dbType ?? DbType.Object)
            {
                case DbType.Int16: return typeof(short);
                case DbType.Int32: return typeof(int);
                case DbType.Int64: return typeof(long);
                case DbType.Decimal: case DbType.Currency: return typeof(decimal);
                case DbType.Double: return typeof(double);
                case DbType.Date: case DbType.DateTime: return typeof(DateTime);
                case DbType.String: case DbType.AnsiString: case DbType.StringFixedLength: case DbType.AnsiStringFixedLength: return typeof(string);
                case DbType.Boolean: return typeof(bool);
                default: return typeof(object);
            }
        }
    }
}
