// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>A formula a setting points to, by key (1 = none).</summary>
    public class FormulaHandler : IEventHandler
    {
        public FormulaHandler(int handlerKey)
        {
            HandlerKey = handlerKey < 1 ? 1 : handlerKey;
        }

        public int HandlerKey { get; private set; }
    }
}
