// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core
{
    /// <summary>Raising events that may have no subscriber.</summary>
    public static class EventHelper
    {
        public static bool IsDefined(EventHandler<EventArgs> handler)
        {
            return handler != null;
        }

        public static void InvokeEvent(EventHandler<EventArgs> handler, object sender, EventArgs e)
        {
            if (handler != null)
                handler(sender, e);
        }
    }
}
