// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A lien (PROPERTY.PARCELLIEN).</summary>
    public class ParcelLien : Lien, Welririx.Property.IParcelLien
    {
        public ParcelLien(IAccessUser user) : base(user, "PROPERTY.PARCELLIEN")
        {
        }
    }
}
