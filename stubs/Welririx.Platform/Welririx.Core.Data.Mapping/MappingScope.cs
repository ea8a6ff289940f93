// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data.Mapping
{
    /// <summary>How much of a component a load maps.</summary>
    public enum MappingScope
    {
        Entire,
        Partial
    }
}
