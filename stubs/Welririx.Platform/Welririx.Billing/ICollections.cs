// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A collections record (BILLING.COLLECTIONS).</summary>
    public interface ICollections : IComponent
    {
        int CollectionsKey { get; set; }
        CodeReference Resolution { get; }
        DateTime ResolvedDateTime { get; set; }
        Employee ResolvedBy { get; }
        IdentityReference CollectionsAgency { get; }
        Employee CollectionsCreditOfficer { get; }
        Employee SchemeCollectionsManager { get; }
        Result LoadByKey();
        Result Update();
    }
}
