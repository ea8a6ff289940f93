// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A lien (PROPERTY.ADDRLIEN).</summary>
    public class AddressLien : Lien, Welririx.Property.IAddressLien
    {
        public AddressLien(IAccessUser user) : base(user, "PROPERTY.ADDRLIEN")
        {
        }
    }
}
