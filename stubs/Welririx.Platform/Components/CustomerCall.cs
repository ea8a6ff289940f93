// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.AccessControl;
using Welririx.CRM;

namespace Welririx.Platform.Components
{
    /// <summary>A customer call, saved with the request taken on it.</summary>
    public class CustomerCall : Component, ICustomerCall
    {
        public CustomerCall(IAccessUser user) : base(user)
        {
        }

        public DateTime CallDateTime { get; set; }
    }
}
