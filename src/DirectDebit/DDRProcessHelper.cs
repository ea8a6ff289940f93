using System;
using System.Text;
using System.Data;
using System.Security.Principal;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.Business;
using Welririx.Core.AccessControl;
using Welririx.Billing.BillingCommon;


namespace Welririx.Billing.BatchProcesses.DirectDebit
{
	/// <summary>
	/// Direct Debit Helper Class
	/// Contains methods for accomplishing a very specific task 
	/// & the methods can be individually tested
	/// Following are the main functionalities exposed by this class
	/// 1. Execute SQL Query
	/// 
	/// </summary>
	public class DDRProcessHelper
	{

		#region Private Members
		string m_sCallerClassName = "";
		bool m_bDebugMode = false;

		private const long c_nSQLFailureEventID = 1364996;
		private const long c_nDDRunLoadFailureEventID = 1364997;
		private const long c_nGeneralFailureEventID = 1364998;
		private const long c_nParamSQLFailureEventID = 2519982;
		private const long c_nParamGeneralFailureEventID = 2519999;

		#endregion
		

		#region Public Properties
		public string CallerClassName
		{
			get { return m_sCallerClassName; }
			set { m_sCallerClassName = value; }
		}
		#endregion

		public DDRProcessHelper(string p_sCallerName)
		{
			m_sCallerClassName = p_sCallerName;    
		}

		#region Public Methods


		#region Handle sql queries and other common methods

		/// <summary>
		/// Execute sql Query
		/// </summary>
		/// <param name="p_sSqlQuery">Sql Query</param>
		/// <param name="p_objUser">User</param>
		/// <param name="p_SPReturn">Out DataSet</param>
		/// <returns>Result</returns>
		public Result ExecuteSelectQuery(string p_sSqlQuery, IAccessUser p_objUser, ref DataSet p_SPReturn)
		{
			Result result = Result.Success;
			
			// The query text is written to the process log in full, so any literal values built
			// into it appear in the log.
			PublishMethodStart("ExecuteSelectQuery", "SQLQuery="+p_sSqlQuery, "AccessUserName=" + p_objUser);

			try
			{
				// ExecSQL assigns the out DataSet, so the DataSet passed in by the caller is
				// replaced, not filled.
				result  +=   DataServices.ExecSQL(((IReadOnlyComponent)p_objUser).GetProvider(), p_sSqlQuery, null,out p_SPReturn);
				if( result.IsSuccess == false )
				{
					// The failure entry is added on top of the data layer's own error, so the
					// returned Result carries both.
					result += new Result(this, c_nSQLFailureEventID, ResultSeverity.Error, "SQL query failed in ExecuteSelectQuery().");
				}
			}
			catch (Exception e)
			{
				result += new Result(this, c_nGeneralFailureEventID, ResultSeverity.Error, "Exception occurred in ExecuteSelectQuery()." + e.ToString() + " StackTrace=" + System.Environment.StackTrace, e);
			}

			PublishMethodEnd(result, "ExecuteSelectQuery");
			return result;
		}

		/// <summary>
		/// Execute Sql Query
		/// </summary>
		/// <param name="p_sSqlQuery">Sql Query</param>
		/// <param name="p_DBParams">DataBase Parameter Collection</param>
		/// <param name="p_objUser">User</param>
		/// <param name="p_SPReturn">Out DataSet</param>
		public Result ExecuteSelectQuery(string p_sSqlQuery, DBParameterCollection p_DBParams, IAccessUser p_objUser, ref DataSet p_SPReturn)
		{
			Result result = Result.Success;
			
			// Only the query text is logged here; the parameter values are never written to the
			// log.
			PublishMethodStart("ExecuteSelectQuery", "SQLQuery="+p_sSqlQuery, "AccessUserName=" + p_objUser);

			try
			{
				result  +=   DataServices.ExecSQL(((IReadOnlyComponent)p_objUser).GetProvider(), p_sSqlQuery, p_DBParams, out p_SPReturn);
				if( result.IsSuccess == false )
				{
					result += new Result(this, c_nParamSQLFailureEventID, ResultSeverity.Error, "SQL query failed in ExecuteSelectQuery().");
				}
			}
			catch (Exception e)
			{
				result += new Result(this, c_nParamGeneralFailureEventID, ResultSeverity.Error, "Exception occurred in ExecuteSelectQuery()." + e.ToString() + " StackTrace=" + System.Environment.StackTrace, e);
			}
			
			PublishMethodEnd(result, "ExecuteSelectQuery");
			return result;
		}


		public Result ExecuteNonSelectQuery(string p_sSqlQuery, IAccessUser p_objUser)
		{
			Result result = Result.Success;

			string strInsertTransName = "ExecuteNonSelectQuery";
			// Every statement runs in its own named transaction, so two calls are never committed
			// together.
			result += p_objUser.BeginTransaction(strInsertTransName);
			// If the transaction cannot be opened, the statement is not run and no commit or
			// rollback is attempted.
			if(result.IsSuccess)
			{
				try
				{
					result  +=   DataServices.ExecSQLNonSelect(((IReadOnlyComponent)p_objUser).GetProvider(), p_sSqlQuery, null);
					if( result.IsSuccess == false )
					{
						result += new Result(this, c_nSQLFailureEventID, ResultSeverity.Error, " ExecuteQuery failed in ExecuteNonSelectQuery()." + result.Description);
					}
				}
				catch (Exception e)
				{
					result += new Result(this, c_nGeneralFailureEventID, ResultSeverity.Error, "Exception occurred in ExecuteNonSelectQuery()" + e.ToString() + " StackTrace=" + System.Environment.StackTrace, e);
				}

				// The commit depends on the whole accumulated Result, including the
				// BeginTransaction outcome, not just the statement.
				if(result.IsSuccess)
				{
					result += p_objUser.CommitTransaction(strInsertTransName);
				}
				else
				{
					result += p_objUser.RollBackTransaction(strInsertTransName);
				}

			}
			return result;
		}


		public Result ExecuteNonSelectQuery(string p_sSqlQuery, DBParameterCollection p_DBParams, IAccessUser p_objUser)
		{
			Result result = Result.Success;
			
			// The query and the count are joined into a single description, and p_DBParams must
			// not be null or the Count access throws before any transaction starts.
			PublishMethodStart("ExecuteNonSelectQuerySQLQuery="+p_sSqlQuery, "ParamsCount=" +p_DBParams.Count);

			string strInsertTransName = "ExecuteNonSelectQuery";
			result += p_objUser.BeginTransaction(strInsertTransName);
			if(result.IsSuccess)
			{
				try
				{
					result  +=   DataServices.ExecSQLNonSelect(((IReadOnlyComponent)p_objUser).GetProvider(), p_sSqlQuery, p_DBParams);
					if( result.IsSuccess == false )
					{
						result += new Result(this, c_nParamSQLFailureEventID, ResultSeverity.Error, " ExecuteQuery failed in ExecuteNonSelectQuery()." + result.Description);
					}
				}
				catch (Exception e)
				{
					result += new Result(this, c_nParamGeneralFailureEventID, ResultSeverity.Error, "Exception occurred in ExecuteNonSelectQuery()" + e.ToString() + " StackTrace=" + System.Environment.StackTrace, e);
				}

				if(result.IsSuccess)
				{
					result += p_objUser.CommitTransaction(strInsertTransName);
				}
				else
				{
					result += p_objUser.RollBackTransaction(strInsertTransName);
				}

			}

			PublishMethodEnd(result, "ExecuteNonSelectQuery");
			return result;
		}

		/// <summary>
		/// Gets the last inserted key 
		/// </summary>
		/// <param name="p_nCurrentInsertedKey">Out Property for primary key</param>
		/// <param name="p_objUser">User</param>
		/// <param name="p_sFromTable">From Table</param>
		/// <param name="p_sTableOwner">Table Owner</param>
		/// <returns>Result</returns>
		public Result GetLastInsertedKey(ref int p_nCurrentInsertedKey, IAccessUser p_objUser, string p_sFromTable, string p_sTableOwner)
		{
			Result result = Result.Success;

			string strSqlQuery = NullDefault.StringDefault;
			// CURRVAL only works in a session that has already called NEXTVAL on the same
			// sequence, so this must follow the insert on the same connection.
			strSqlQuery = "SELECT " + p_sTableOwner + ".ZEQ_" + p_sFromTable + ".CURRVAL FROM DUAL";

			result += GetPrimaryKey(strSqlQuery, p_objUser, ref p_nCurrentInsertedKey);
			
			return result;
		}

		/// <summary>
		/// Gets the primary key for newly inserted record
		/// </summary>
		/// <param name="p_objUser">User</param>
		/// <param name="p_nPrimaryKey">Out Parameter</param>
		public Result GetPrimaryKey(IAccessUser p_objUser, ref int p_nPrimaryKey)
		{
			// @@IDENTITY returns the last identity of the session, so this must run on the same
			// connection as the insert; a separate call is a scope of its own.
			return GetPrimaryKey(" SELECT @@IDENTITY ", p_objUser, ref p_nPrimaryKey);
		}

		public Result GetKeyBySQLQuery(string p_sSqlQuery, IAccessUser p_objUser, ref int p_nPrimaryKey)
		{
			return GetPrimaryKey(p_sSqlQuery, p_objUser, ref p_nPrimaryKey);
		}
 
		/// <summary>
		/// Gets the primary key, for the table
		/// </summary>
		/// <param name="p_sSqlQuery">Query</param>
		/// <param name="p_objUser">User</param>
		/// <param name="p_nPrimaryKey">Ref. Primary Key</param>
		private Result GetPrimaryKey(string p_sSqlQuery, IAccessUser p_objUser, ref int p_nPrimaryKey)
		{
			Result result = Result.Success;
			try
			{
				object objValue;
				result  += ((IReadOnlyComponent)p_objUser).GetProvider().ExecuteAScalarCall(p_sSqlQuery, out objValue);
				// A null scalar resets the caller's value to zero, so it is reported as a failure below.
				if(objValue != null)
				{
					p_nPrimaryKey = Converter.CastToInt(objValue);
				}
				else
				{
					p_nPrimaryKey = 0;
				}
				// Any key of zero or below is treated as a failure, and the error entry is added
				// even when the scalar call itself succeeded.
				if (p_nPrimaryKey <= 0)
				{
					result += new Result(this, c_nSQLFailureEventID, ResultSeverity.Error, " Primary key is zero. ExecuteQuery failed in GetPrimaryKey(string, AccessUser, int). StackTrace=" + System.Environment.StackTrace + " SQL Query :=" + p_sSqlQuery);
				}

				// This also fires after the zero-key error above, so a zero key produces two error
				// entries.
				if( result.IsSuccess == false )
				{
					result += new Result(this, c_nSQLFailureEventID, ResultSeverity.Error, " ExecuteQuery failed in GetPrimaryKey(string, AccessUser, int)." + result.Description + " StackTrace=" + System.Environment.StackTrace + " SQL Query :=" + p_sSqlQuery);
				}

			}
			catch (Exception e)
			{
				result += new Result(this, c_nGeneralFailureEventID, ResultSeverity.Error, "Exception occurred in GetPrimaryKey(string, AccessUser, int):" + e.ToString() + " StackTrace=" + System.Environment.StackTrace + " SQL Query=" + p_sSqlQuery, e);
			}		
			return result;
		}

		/// <summary>
		/// Gets a single field value by executing the SQL Query
		/// </summary>
		/// <param name="p_sSqlQuery">SqlQuery</param>
		/// <param name="p_objUser">User</param>
		/// <param name="p_objValue">Out Value</param>
		/// <returns>Result</returns>
		public Result GetFieldValue(string p_sSqlQuery, IAccessUser p_objUser, ref object p_objValue)
		{
			Result result = Result.Success;

			PublishMethodStart("GetFieldValue", "SQL Query=" + p_sSqlQuery);
			try
			{
				result +=  ((IReadOnlyComponent)p_objUser).GetProvider().ExecuteAScalarCall(p_sSqlQuery, out p_objValue);
					
				if(result.IsSuccess == false)
				{
					result += new Result(this, c_nSQLFailureEventID, ResultSeverity.Error, " ExecuteQuery failed in GetFieldValue()." + result.Description + " StackTrace=" + System.Environment.StackTrace);
				}
			}
			catch (Exception e)
			{
				result += new Result(this, c_nGeneralFailureEventID, ResultSeverity.Error, "Exception occurred in GetFieldValue():" + e.ToString() + " StackTrace=" + System.Environment.StackTrace, e);
			}		

			PublishMethodEnd(result, "GetFieldValue");
			return result;
		}

		/// <summary>
		/// Get the next primary key value from the table's sequence
		/// </summary>
		/// <param name="p_sTableName">Table Name</param>
		/// <param name="p_objUser">User</param>
		/// <param name="p_nPrimaryKey">Ref. Primary Key</param>
		/// <returns>Result</returns>
		public Result GetOraclePrimaryKey(string p_sTableName, IAccessUser p_objUser, ref int p_nPrimaryKey)
		{
			//Executes query
			string sSQLQuery = "SELECT " + p_sTableName.Replace(".", ".ZEQ_") + ".NEXTVAL AS ID from DUAL";
			return GetPrimaryKey(sSQLQuery, p_objUser, ref p_nPrimaryKey);
		}

		#endregion


		#region User Management

		/// <summary>
		/// Load the Welririx User login informations
		/// </summary>
		/// <param name="p_sUsername">User name</param>
		/// <param name="p_sProviderName">Provider Name</param>
		/// <param name="p_objUser">Out Parameter, user object, it is in logged in.</param>
		/// <returns>Result</returns>
		public Result LoadWelririxUser(string p_sUsername, string p_sProviderName, out IAccessUser p_objUser)
		{
			Result result = Result.Success;
			PublishMethodStart("DDRProcessHelper:LoadWelririxUser", "UserName=" + p_sUsername, "ProviderName="   + p_sProviderName);
			
			// The out parameter is nulled first, so callers see null whenever the provider lookup
			// fails.
			p_objUser = null;
			CDBProvider objDBProvider = null;
			string sProvider = p_sProviderName;
			result += ServerApplication.GetProvider(sProvider, out objDBProvider);
			if(result.IsSuccess)
			{
				result += ServerApplication.NewUserComponent(objDBProvider, ref p_objUser);
				if(result.IsSuccess)
				{
                    p_objUser.UserName = p_sUsername;
					result += ((IReadOnlyComponent)p_objUser).Load();
					if(result.IsSuccess)
					{
						// The user is logged in under the Windows identity of the running process,
						// not under the identity of whoever named p_sUsername.
						result += p_objUser.Login(WindowsIdentity.GetCurrent());
					}
				}
			}

			if(result.IsSuccess == false)
			{
				result += new Result(this, c_nGeneralFailureEventID, ResultSeverity.Error, "Error occurred while creating user in LoadWelririxUser()." + result.Description + " StackTrace=" + System.Environment.StackTrace + " Username="  + p_sUsername);
			}

			PublishMethodEnd(result, "DDRProcessHelper:LoadWelririxUser");
			return result;
		}

		#endregion
		
		#region Load DDRun Object

		/// <summary>
		/// Load the DirectDebitRun object based on the key & the user who is running the process
		/// </summary>
		/// <param name="p_nDirectDebitRunKey">Direct debit run key</param>
		/// <param name="p_objUser">User running the process</param>
		/// <param name="p_objDirectDebitRun">Output DDRun object</param>
		/// <returns>
		/// 1364997 -- Error while loading DD run object
		/// </returns>
		public Result LoadDirectDebitRunObject(int p_nDirectDebitRunKey, IAccessUser p_objUser, out IDirectDebitRun p_objDirectDebitRun)
		{
			Result result = Result.Success;
			PublishMethodStart("DDRProcessHelper:LoadDirectDebitRunObject", "DirectDebitRunKey=" + p_nDirectDebitRunKey, "AccessUsername=" + p_objUser.UserName);

			// NewComponent's result is cast with "as", so a component of another type shows up as
			// null and is reported as an allocation failure.
			p_objDirectDebitRun = ServerApplication.NewComponent("Welririx.Billing.DirectDebitRun", p_objUser) as IDirectDebitRun;

			if(p_objDirectDebitRun != null)
			{
				p_objDirectDebitRun.DirectDebitRunKey = p_nDirectDebitRunKey;
				result += p_objDirectDebitRun.LoadByKey();

				if(result.IsSuccess == false)
				{
					result += new Result(this, c_nDDRunLoadFailureEventID, ResultSeverity.Error, "Unable to load DB DirectDebitRun object in LoadDirectDebitRunObject(). StackTrace=" + System.Environment.StackTrace + " DirectDebitRunKey=" + p_nDirectDebitRunKey);
				}
			}
			else
			{
				result += new Result(this, c_nDDRunLoadFailureEventID, ResultSeverity.Error, "Unable to allocate DirectDebitRun object in LoadDirectDebitRunObject(). StackTrace=" + System.Environment.StackTrace + " DirectDebitRunKey=" + p_nDirectDebitRunKey);
			}

			PublishMethodEnd(result, "DDRProcessHelper:LoadDirectDebitRunObject");
			return result;
		}
		#endregion

		#region Process value converters
		
		/// <summary>
		/// Parses the date time value
		/// </summary>
		public DateTime ParseDateTimeValue(object p_dtDateValue)
		{
			DateTime dtResult = NullDefault.DateTimeDefault;
			try
			{
				if( p_dtDateValue != null && p_dtDateValue != DBNull.Value)
				{
					// Parsing goes through the string form and the current culture, and on failure
					// the error is only logged and the default is returned.
					dtResult = DateTime.Parse(Converter.CastToString(p_dtDateValue));
				}
				else
				{
					dtResult = NullDefault.DateTimeDefault;
				}
			}
			catch(Exception e)
			{
				// The log source reads ParseDecimalValue even though this is the date parser.
				ProcessLog.Publish("DDRProcessHelper:ParseDecimalValue", "Unable to cast object to DateTime value in ParseDateTimeValue()." + e.Message + " StackTrace=" + System.Environment.StackTrace + " Value=" + p_dtDateValue);
			}
			return dtResult;
		}

		/// <summary>
		/// Parses the decimal value
		/// </summary>
		public decimal ParseDecimalValue(object p_dValue)
		{
			decimal dValue = NullDefault.DecimalDefault;
			try
			{
				if( p_dValue != null && p_dValue != DBNull.Value)
				{
					// Any boxed numeric value is converted to decimal.
					dValue = Convert.ToDecimal(p_dValue);
				}
				else
				{
					dValue = NullDefault.DecimalDefault;
				}
			}
			catch(Exception e)
			{
				ProcessLog.Publish("DDRProcessHelper:ParseDecimalValue", "Unable to cast object value to decimal value." + e.Message + " StackTrace=" + System.Environment.StackTrace + " Value=" + p_dValue);
			}
			return dValue;
		}

		#endregion

		#region BatchFlaging methodswithin process

		public ComponentBatchFlags AdjustBatchFlagOptions()
		{
			// Permission checks, validation and the active check are all skipped, and new
			// components are initialized, for batch use.
			ComponentBatchFlags compBatchFlagOptions = ComponentBatchFlags.SkipGetComponentPermission;
			compBatchFlagOptions |= (ComponentBatchFlags.InitializeNewComponent |  ComponentBatchFlags.SkipValidation | ComponentBatchFlags.DoNotCheckIsActive );
			return compBatchFlagOptions;
		}
		#endregion

		#region Processes Logging support 
		/// <summary>
		/// Loggin for DD batch processes
		/// </summary>
		/// <param name="p_Description">Description to log</param>
		public void Publish(string p_Description)
		{
			ProcessLog.Publish("DirectDebitRunProcess", System.DateTime.Now + " DirectDebit:" + m_sCallerClassName + ": " + p_Description);
		}

		/// <summary>
		/// Prints the method inside important details
		/// </summary>
		/// <param name="p_Description">Description to log</param>
		public void PublishMethodInsides(string p_Description)
		{
			Publish(p_Description);
		}

		/// <summary>
		/// Prints the loop level details, if any for methods
		/// </summary>
		/// <param name="p_Description">Description to log</param>
		public void PublishLoopInfo(string p_Description)
		{
			Publish(p_Description);
		}

		/// <summary>
		/// Logs the methods started
		/// </summary>
		/// <param name="p_Description">Method description</param>
		/// <param name="p_Values">Method parameter values</param>
		public void PublishMethodStart(string p_Description, params object[] p_Values)
		{
			System.Text.StringBuilder stValues = new System.Text.StringBuilder();
			stValues.Append("Method Parameters:-");
			// A null params array throws here; calling with no values simply logs an empty
			// parameter list.
			foreach(object obj in p_Values)
			{
				stValues.Append( obj + " : ");
			}

			Publish(p_Description + "Started." + stValues);
		}
		
		/// <summary>
		/// Publish method endings
		/// </summary>
		/// <param name="res">Method result</param>
		/// <param name="p_Description">Method description</param>
		public void PublishMethodEnd(Result res, string p_Description)
		{
			if (res.IsSuccess == true)
			{
				Publish(p_Description + " Successfully.");
			}
			else
			{
				Publish(p_Description + " with errors." + res.Description);
			}
		}
		#endregion


		/// <summary>
		/// Later checks override earlier ones: ReRun wins over Output, and Run wins over both when
		/// no bill or prenoted bank row carries this run key.
		/// </summary>
		public  DirectDebitRunPhases ProcessPhaseFlags(IDirectDebitRun p_objDirectDebitRun)
		{
			DirectDebitRunPhases runPhases = DirectDebitRunPhases.None;
			if(p_objDirectDebitRun.CreateACHFile == true)
			{
				//Output Process
				runPhases = DirectDebitRunPhases.Output;
			}
			if(p_objDirectDebitRun.IsReRun == true)
			{
				//ReRun for batch
				runPhases = DirectDebitRunPhases.ReRun;
			}

			StringBuilder sbQuery = new StringBuilder();
			sbQuery.Append(" SELECT DISTINCT BILL.DIRECTDEBITRUNKEY");
			sbQuery.Append(" FROM BILLING.BILL BILL");
			sbQuery.Append(" WHERE BILL.DIRECTDEBITRUNKEY = " + p_objDirectDebitRun.DirectDebitRunKey);
			sbQuery.Append(" UNION");
			sbQuery.Append(" SELECT DISTINCT IDENTITYBANK.PRENOTEDDRUNKEY");
			sbQuery.Append(" FROM RESOURCES.IDENTBANK IDENTITYBANK");
			sbQuery.Append(" WHERE IDENTITYBANK.PRENOTEDDRUNKEY =" + p_objDirectDebitRun.DirectDebitRunKey);
			

			Result result = Result.Success;
			DataSet dsPrnPhase = new DataSet();
			result += ExecuteSelectQuery(sbQuery.ToString(), p_objDirectDebitRun.UserInfo, ref dsPrnPhase);
			if(result.IsSuccess)
			{
				if(dsPrnPhase == null || dsPrnPhase.Tables.Count <= 0 || dsPrnPhase.Tables[0].Rows.Count <= 0)
				{
					// Run is chosen only when the query succeeds and returns no rows; a failed
					// query keeps the earlier phase.
					runPhases = DirectDebitRunPhases.Run;
				}
			}

			return runPhases;
		}

		/// <summary>
		/// Gets the NULL function specific to the Platform
		/// </summary>
		/// <param name="p_enVendor">Specifies the database platform</param>
		/// <returns>NVL or ISNULL</returns>
		public string GetNullFunctionByPlatformVendor(PlatformVendor p_enVendor)
		{
			string sFunctionName = NullDefault.StringDefault;			
			// Any other vendor gets the default string back, so a caller must not build SQL from
			// it unchecked.
			if(p_enVendor == PlatformVendor.SQLServer2000)
			{
				sFunctionName = "ISNULL";
			}
			else if(p_enVendor == PlatformVendor.Oracle8i9i10g)
			{
				sFunctionName = "NVL";
			}		
			return sFunctionName;
		}

		#endregion

	}
}
