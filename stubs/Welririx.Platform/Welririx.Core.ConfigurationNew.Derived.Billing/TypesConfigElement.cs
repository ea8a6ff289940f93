// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;

namespace Welririx.Core.ConfigurationNew.Derived.Billing
{
    /// <summary>A named list of configured types.</summary>
    public class TypesConfigElement
    {
        public TypesConfigElement(string name)
        {
            Name = name;
            Types = new List<TypeConfigElement>();
        }

        public string Name { get; private set; }
        public List<TypeConfigElement> Types { get; private set; }
    }
}
