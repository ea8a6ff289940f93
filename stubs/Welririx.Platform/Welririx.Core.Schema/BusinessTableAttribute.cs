// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.Schema
{
    /// <summary>Names the table (SCHEMA.TABLE) that holds the rows of a business component.</summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    internal sealed class BusinessTableAttribute : Attribute
    {
        public BusinessTableAttribute(string table)
        {
            Table = table;
        }

        public string Table { get; private set; }
    }
}
