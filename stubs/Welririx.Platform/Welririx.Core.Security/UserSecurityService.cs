// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.AccessControl;

namespace Welririx.Core.Security
{
    /// <summary>The user of the current thread; a worker thread runs as its task's user.</summary>
    public static class UserSecurityService
    {
        [ThreadStatic]
        private static IAccessUser _threadUser;
        private static IAccessUser _processUser;

        public static IAccessUser CurrentUser
        {
            get { return _threadUser ?? _processUser; }
            set
            {
                _threadUser = value;
                if (_processUser == null) _processUser = value;
            }
        }

        public static bool IsCurrentUserAvailable
        {
            get { return CurrentUser != null; }
        }
    }
}
