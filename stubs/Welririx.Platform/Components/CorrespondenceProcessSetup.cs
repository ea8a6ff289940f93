// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Correspondence;

namespace Welririx.Platform.Components
{
    /// <summary>A correspondence process setup (CORE_CORRESPONDENCE.CORRPROCESSSETUP).</summary>
    public class CorrespondenceProcessSetup : Component, ICorrespondenceProcessSetup
    {
        public CorrespondenceProcessSetup(IAccessUser user) : base(user)
        {
        }

        public int CorrespondenceProcessSetupKey { get; set; }
        public bool IsLoaded { get; private set; }
        public string Name { get; private set; }

        public Result LoadByKey()
        {
            IsLoaded = false;
            var row = QueryRow("SELECT * FROM CORE_CORRESPONDENCE.CORRPROCESSSETUP WHERE CORRPROCESSSETUPKEY = @Key", P("Key", CorrespondenceProcessSetupKey));
            if (row == null)
                return Result.NoDataFound;
            Name = Converter.CastToString(row["NAME"]);
            IsLoaded = true;
            return Result.Success;
        }

        public Result Load()
        {
            return LoadByKey();
        }
    }
}
