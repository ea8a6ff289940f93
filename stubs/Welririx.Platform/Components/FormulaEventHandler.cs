// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A formula of CORE.EVENTHANDLER, known by its key.</summary>
    public class FormulaEventHandler : Component, IEventHandler
    {
        private int _handlerKey;

        public FormulaEventHandler(IAccessUser user) : base(user)
        {
        }

        /// <summary>The formula of that key; a key below 1 is 1 (none).</summary>
        public FormulaEventHandler(IAccessUser user, int handlerKey) : base(user)
        {
            HandlerKey = handlerKey < 1 ? 1 : handlerKey;
        }

        public int HandlerKey
        {
            get { return _handlerKey; }
            set
            {
                _handlerKey = value;
                Event = new FormulaEvent(value, UserInfo);
            }
        }

        public FormulaEvent Event { get; private set; }

        /// <summary>Loads the formula's script; key 1 (none) has nothing to load.</summary>
        public Result LoadByKey()
        {
            return HandlerKey <= 1 ? Result.Success : Event.Load();
        }
    }
}
