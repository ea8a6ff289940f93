namespace Welririx.Billing
{
    using System;
    using Core;
    using Core.BatchProcessing;

    /// <summary>
    /// Criteria class to hold delinquency run criteria data.
    /// </summary>
    public class DelinquencyRunCriteria : IDelinquencyRunCriteria
    {
        /// <summary>
        /// Gets or sets the account to filter on if any.
        /// </summary>
        /// <value>The account.</value>
        public IAccount Account { get; set; }

        /// <summary>
        /// Gets or sets the account delinquency to select on if any.
        /// </summary>
        /// <value>The account delinquency.</value>
        public IAccountDelinquency AccountDelinquency { get; set; }

        /// <summary>
        /// Gets or sets the run key if any to do the delinquency for.
        /// </summary>
        /// <value>The run key.</value>
        public int RunKey { get; set; }

        /// <summary>
        /// Gets or sets the schedule key to do the delinquency for.
        /// </summary>
        /// <value>The schedule key.</value>
        public int ScheduleKey { get; set; }

        /// <summary>
        /// Gets or sets the type of the process.
        /// </summary>
        /// <value>The type of the process.</value>
        public UserExceptionProcessType ProcessType { get; set; }

        /// <summary>
        /// Gets or sets the forcefull resolved by.
        /// </summary>
        /// <value>The forcefull resolved by.</value>
        public string ForcefullResolvedBy { get; set; }

        /// <summary>
        /// Gets or sets the forcefull resolution code.
        /// </summary>
        /// <value>The forcefull resolution code.</value>
        public string ForcefullResolutionCode { get; set; }

        public string SchemeCode { get; set; }

        public string GroupCode { get; set; }

        public DateTime PaymentPostingDate { get; set; }

        public string PaymentReversalReasonCode { get; set; }

         public DateTime ProcessStartTime { get; set; }

         public DelinquencyRunType RunType { get; set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="T:System.Object"/> class.
        /// </summary>
        public DelinquencyRunCriteria()
        {
            this.Account = ServerApplication.NewComponent<IAccount>();
            this.AccountDelinquency = ServerApplication.NewComponent<IAccountDelinquency>();
            this.RunType = DelinquencyRunType.None;
            this.ForcefullResolvedBy = string.Empty;
            this.ForcefullResolutionCode = string.Empty;
            this.SchemeCode = string.Empty;
            this.GroupCode = string.Empty;
            this.PaymentReversalReasonCode = string.Empty;
            // The posting date starts at the platform's null default rather than a real date.
            this.PaymentPostingDate = Core.Business.NullDefault.DateTimeDefault;
        }
    }
}
