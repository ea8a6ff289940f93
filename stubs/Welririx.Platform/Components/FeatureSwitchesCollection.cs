// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>The feature switches of the billing server (BILLING.FEATURESWITCH, by name).</summary>
    public class FeatureSwitchesCollection : Component, IFeatureSwitchesCollection
    {
        public FeatureSwitchesCollection(IAccessUser user) : base(user)
        {
        }

        public bool IsActivated(BillingFeatureSwitches featureSwitch)
        {
            return Converter.StringToBoolean(Scalar("SELECT ACTIVATEDFLAG FROM BILLING.FEATURESWITCH WHERE FEATURESWITCH = @Name",
                P("Name", featureSwitch.ToString())));
        }
    }
}
