using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.Data.Mapping;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    /// <summary>
    /// This class will retrieve the list of <seealso cref="IDelinquencySetup "/> objects.
    /// The <seealso cref="IDelinquencySetup "/> objects hold the settings for the entire run:
    ///     * Each <seealso cref="IDelinquencySetup "/> has <seealso cref="IDelinquencySetupBillType "/> objects
    /// </summary>
    public class SetupList
    {
        /// <summary>
        /// Keyed by bill type key; key 1 holds the fallback "OTHER" setup when it is loaded for a
        /// non-collections run.
        /// </summary>
        public Dictionary<int, IDelinquencySetup> Setups { get; private set; }

        public SetupList()
        {
            Setups = new Dictionary<int, IDelinquencySetup>();
        }

        /// <summary>
        /// Retrieve the DelinquencySetup object for the given BillType key.
        /// </summary>
        /// <param name="billTypeKey">The key will be a valid <seealso cref="IBillType"/> key.</param>
        public IDelinquencySetup GetSetup(int billTypeKey)
        {
            // Falls back to the setup stored under key 1 when the bill type has no setup of its
            // own, and returns null if no fallback was loaded either.
            IDelinquencySetup delinquencySetup = null;

            if (!Setups.TryGetValue(billTypeKey, out delinquencySetup))
                Setups.TryGetValue(1, out delinquencySetup);

            return delinquencySetup;
        }

        /// <summary>
        /// This method loads the internal collection of <seealso cref="IDelinquencySetup"/> provided
        /// by the <seealso cref="DelinquencyRun"/>.
        /// </summary>
        public void Load(bool isCollectionsProcess)
        {
            IDelinquencySetupCollection setups = ServerApplication.NewComponent<IDelinquencySetupCollection>();
            DBOperativeCollection filterItems = new DBOperativeCollection();
            DBOperativeCollection orderByItems = new DBOperativeCollection();
            orderByItems.Add(new IDOperativeByCommonID("Billing", "DelinquencySetup.DisplayOrder", OrderByDirection.Ascending));

            // Load the delinquency setups
            setups.Load(null, filterItems, orderByItems, true, true, MappingScope.Entire).Assert();

            // Setups arrive in DisplayOrder. A bill type listed under two setups makes Add throw,
            // so each bill type must belong to only one setup.
            foreach (IDelinquencySetup s in setups)
            {
                // In a collections run "OTHER" is treated like any other setup and mapped by its
                // bill types, so no fallback is registered. A second non-collections "OTHER" setup
                // would throw on the duplicate key 1.
                if (!isCollectionsProcess && s.DelinquencySetupName == "OTHER")                    
                {
                    Setups.Add(1, s);
                }
                else
                {
                    // Construct bill type to setup map
                    foreach (IDelinquencySetupBillType bt in s.DelinquencySetupBillTypes)
                    {
                        Setups.Add(bt.BillType.BillTypeKey, s);
                    }
                }
            }
        }
    }
}
