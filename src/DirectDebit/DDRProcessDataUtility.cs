namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    /// <summary>
    /// The child class responsible for implementing the data retrieval and manipulation
    /// methods for the Direct Debit Run - Utility specific.
    /// </summary>
    public class DDRProcessDataUtility : DDRProcessDataBase
    {
        #region Members

        #region Constructors
        /// <summary>
        /// Created once per instance in the constructor and never reassigned in this class.
        /// </summary>
        private DDRProcessHelper m_objDDRHelper;
        /// <summary>
        /// Constructs the DDRProcess Data Utility by passing in the Direct Debit object
        /// </summary>
        public DDRProcessDataUtility(IDirectDebitRun p_objDDRun)
            : base(p_objDDRun)
        {
            // Runs after the base constructor has received the run object, so the helper is
            // created and the start logged only once base setup has completed.
            m_objDDRHelper = new DDRProcessHelper("DDRProcessDataUtility");
            m_objDDRHelper.PublishMethodStart("DDRProcessDataUtility");
        }

        #endregion

        #endregion

    }
}
