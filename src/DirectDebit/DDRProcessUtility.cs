/*
 * Runs the utility variant of a direct debit run on top of DDRProcessBase. StartDirectDebitRun
 * loads global setup and then run data, logging through the helper, and turns any failure into an
 * error Result instead of letting it escape. Each load step calls the base implementation, wrapped
 * in the helper's start and end log lines. FinalizeDirectDebitRun defers to the base finalize.
 * Clone gives a copy its own run data and login user while keeping the original's helper.
 */
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
	/// <summary>
	/// Summary description for DDRProcessUtility.
	/// </summary>
	public class DDRProcessUtility : DDRProcessBase
	{
		#region Private Variables
        /// <summary>
        /// Used here only for logging; the caller name passed at construction is written into every
        /// log line it publishes.
        /// </summary>
        private DDRProcessHelper m_objDDRHelper = null;
        /// <summary>
        /// Backs both data properties and is the one member Clone replaces with a per-run copy.
        /// </summary>
        private DDRProcessDataUtility m_objDDRunData = null;
        private bool m_bOutputStart = false;
        private bool m_bOutputDDBillsStart = false;
		private bool m_nOnlyOutput = false;

		private const long c_nGeneralFailureEventID = 1364998;
		#endregion


		#region Getters & Setters
		#region Database
		/// <summary>
		/// Gets the DirectDebitRun Process Data for the Main Process for DirectDebit
		/// </summary>
		public override DDRProcessDataBase DDRunProcessData
		{
			// Exposes the utility data as the base type for base-class code; the private property
			// below returns the same object with its concrete type.
			get {return m_objDDRunData;}
		}

		private DDRProcessDataUtility DDRunProcessDataUtility
		{
			get {return m_objDDRunData;}
		}

		#endregion

		#endregion

		#region constructor
		public DDRProcessUtility(IAccessUser p_objLoginUser, bool p_bRecurring, IDirectDebitRun p_objDDRun) : base(p_objLoginUser, p_bRecurring)
		{
				m_objDDRHelper = new DDRProcessHelper(" DDRProcessUtility ");
				m_objDDRunData = new DDRProcessDataUtility(p_objDDRun);
		}


		/// <summary>
		/// Leaves the helper and run data null, so code that logs through the helper cannot run on
		/// an instance built this way.
		/// </summary>
		private DDRProcessUtility(IAccessUser p_objLoginUser,  bool p_bRecurring) : base(p_objLoginUser, p_bRecurring)
		{
		}

		~DDRProcessUtility()
		{
			m_objDDRunData = null;
		}

		#endregion

		#region Start DirectDebit Run

		/// <summary>
		/// Start the DirectDebit run
		/// </summary>
		/// <returns>Result</returns>
		public override Result StartDirectDebitRun()
		{
			Result result = Result.Success;

			m_objDDRHelper.Publish("Utility DirectDebit run process started...");
			
			try
			{
					// A failed load is rethrown so the catch adds a general error. For example, a
					// failure with description D yields the message "Utility DirectDebit run
					// process failed - D" and an extra Result with event ID 1364998, alongside the
					// original errors.
					result += StartDDRun();
					if(result.IsSuccess == false)
					{
						throw new Exception("Utility DirectDebit run process failed - " + result.Description );
					}
			}
			catch(Exception exGeneral)
			{
				result += new Result(this, c_nGeneralFailureEventID, ResultSeverity.Error, "System Exception ", exGeneral);
			}
			
			m_objDDRHelper.Publish("Utility DirectDebit run process ended.");
			return result;
		}

		public override Result FinalizeDirectDebitRun()
		{
			Result result = Result.Success;

			// The process result handed to the base is a fresh success, not the outcome of an
			// earlier start.
			result += ProcessFinalize(result);

			return result;
		}
		#endregion

		#region Load Central Methods

		protected override Result LoadGlobalSetup()
		{
			Result result = Result.Success;

			this.m_objDDRHelper.PublishMethodStart("LoadGlobalSetup");
			result += base.LoadGlobalSetup();
			this.m_objDDRHelper.PublishMethodEnd(result, "LoadGlobalSetup");

			return result;
		}

		protected override Result LoadRunData()
		{
			Result result = Result.Success;

			this.m_objDDRHelper.PublishMethodStart("LoadRunData");
			this.m_objDDRHelper.Publish("Loading the data required to run the process.");
			result += base.LoadRunData();
			this.m_objDDRHelper.PublishMethodEnd(result, "LoadRunData");

			return result;
		}
		
		protected override Result ProcessFinalize(Result p_ProcessResult)
		{
			Result result = Result.Success;

			result += base.ProcessFinalize(p_ProcessResult);

			return result;
		}

		#endregion

		#region StartDirectDebit Methods

		/// <summary>
		/// Start the DirectDebit Run Process for Utilities
		/// </summary>
		/// <returns>Result</returns>
		private Result StartDDRun()
		{
			Result result = Result.Success;

			// This first check is always true; the second one skips loading run data when global
			// setup failed.
			if(result.IsSuccess == true)
			{
				result += LoadDDGlobalSetup();
			}

			if(result.IsSuccess == true)
			{
				result += LoadDDRunData();
			}

			return result;
		}

		/// <summary>
		/// Load the Global Info and RUle
		/// </summary>
		/// <returns>Result</returns>
		private Result LoadDDGlobalSetup()
		{
			return LoadGlobalSetup();
		}


		/// <summary>
		/// Loads the DDRunData for DD
		/// </summary>
		/// <returns>Returns the result of the loading process</returns>
		private Result LoadDDRunData()
		{
			return LoadRunData();
		}
		#endregion
		


		#region ICustomCloneable Members
		/// <summary>
		/// Summary description for ICustomCloneable.Clone.
		/// </summary>
		/// <param name="clonedRun">clonedRun IDirectDebitRun</param>
		/// <returns>The cloned process</returns>
		public override DDRProcessBase Clone(IDirectDebitRun clonedRun)
		{
			// MemberwiseClone is shallow, so the helper and flags stay shared; the login user and
			// run data are then replaced so the copy does not change the original's run data.
			DDRProcessUtility ggDDRun = (DDRProcessUtility) this.MemberwiseClone();
			ggDDRun.DDRunLoginUser = clonedRun.UserInfo;
			ggDDRun.m_objDDRunData = (DDRProcessDataUtility) this.m_objDDRunData.Clone(clonedRun);

			return ggDDRun;
		}
		#endregion
	}
}
