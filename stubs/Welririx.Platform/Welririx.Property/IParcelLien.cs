// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Property
{
    /// <summary>A lien (PROPERTY.PARCELLIEN).</summary>
    public interface IParcelLien : IComponent
    {
        int LienKey { get; set; }
        CodeReference Resolution { get; }
        DateTime ResolvedDateTime { get; set; }
        Employee ResolvedBy { get; }
        Result LoadByKey();
        Result Update();
    }
}
