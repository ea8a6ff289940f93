// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>A formula (event handler) that the server evaluates.</summary>
    public interface IEventHandler : IComponent
    {
        int HandlerKey { get; set; }
        Result LoadByKey();
    }
}
