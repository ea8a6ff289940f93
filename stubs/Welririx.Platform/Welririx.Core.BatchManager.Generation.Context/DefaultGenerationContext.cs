// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.AccessControl;

namespace Welririx.Core.BatchManager.Generation.Context
{
    /// <summary>The generation context: the user, and a clone for each task.</summary>
    public class DefaultGenerationContext<T> : IGenerationContext where T : DefaultGenerationContext<T>
    {
        public DefaultGenerationContext()
        {
        }

        public DefaultGenerationContext(IAccessUser user)
        {
            User = user;
        }

        public IAccessUser User { get; set; }

        /// <summary>A copy of this context for the given user; DeepClone finishes it.</summary>
        public T Clone(IAccessUser user)
        {
            var clone = (T)MemberwiseClone();
            clone.User = user;
            DeepClone(clone);
            return clone;
        }

        protected virtual void DeepClone(T clone)
        {
        }
    }
}
