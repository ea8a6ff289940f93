// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Scheduling;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A penalty run record (BILLING.PENALTY). RUNTYPE is the run type's character; a reversal
    /// names the run it reverses in REVERSALOFRUNKEY (1: the waiver of the line items listed in
    /// BILLING.PENALTYLINEITEMS for this run). Keys of 1 are "none".
    /// </summary>
    public class Penalty : Component, IPenalty
    {
        private Penalty _reversalOfRun;

        public Penalty(IAccessUser user) : base(user)
        {
            Schedule = new Schedule { ScheduleKey = 1 };
            BillingCycle = new CodeReference();
            AccountGroup = new CodeReference();
            AccountSubgroup = new CodeReference();
            Route = new RouteReference();
            Bill = new BillReference();
        }

        public int PenaltyKey { get; set; }
        public PenaltyRunType RunType { get; private set; }
        public DateTime RunDate { get; set; }
        public DateTime InitiatedDateTime { get; private set; }
        public Schedule Schedule { get; private set; }
        public int CommitNumber { get; private set; }
        public CodeReference BillingCycle { get; private set; }
        public CodeReference AccountGroup { get; private set; }
        public CodeReference AccountSubgroup { get; private set; }
        public RouteReference Route { get; private set; }
        public IBillType BillType { get; private set; }
        public IAccount Account { get; private set; }
        public BillReference Bill { get; private set; }
        public ILineItem LineItem { get; private set; }
        public IAdjustment Adjustment { get; private set; }
        public bool IsWaiveAll { get; private set; }
        public bool IsCancelReBillRun { get; private set; }
        public bool IsSubmittedForApproval { get; private set; }

        public int TotalNumberOfAccounts { get; set; }
        public int NumberOfAccounts { get; set; }
        public int NumberOfExceptions { get; set; }
        public double RunAverage { get; set; }
        public decimal TotalAmount { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime StopDateTime { get; set; }

        public IPenalty ReversalOfRun
        {
            get { return _reversalOfRun ?? (_reversalOfRun = new Penalty(UserInfo) { PenaltyKey = 1 }); }
        }

        public Result Load()
        {
            var row = QueryRow("SELECT * FROM BILLING.PENALTY WHERE PENALTYKEY = @Key", P("Key", PenaltyKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Penalty run " + PenaltyKey + " does not exist");
            string runType = Converter.CastToString(row["RUNTYPE"]).Trim();
            RunType = (PenaltyRunType)(runType.Length > 0 ? runType[0] : 'N');
            RunDate = Converter.CastToDateTime(row["RUNDATE"]);
            InitiatedDateTime = Converter.CastToDateTime(row["INITIATEDDTTM"]);
            Schedule.ScheduleKey = Converter.CastToInt(row["SCHEDULEKEY"]);
            CommitNumber = Converter.CastToInt(row["COMMITNUMBER"]);
            ((Penalty)ReversalOfRun).PenaltyKey = Converter.CastToInt(row["REVERSALOFRUNKEY"]);
            BillingCycle.Code = Converter.CastToString(row["BILLINGCYCLE"]);
            AccountGroup.Code = Converter.CastToString(row["ACCTGRP"]);
            AccountSubgroup.Code = Converter.CastToString(row["ACCTSUBGRP"]);
            Route.RouteKey = Converter.CastToInt(row["ROUTEKEY"]);
            BillType = new BillType(UserInfo) { BillTypeKey = Converter.CastToInt(row["BILLTYPEKEY"]) };
            Account = new Account(UserInfo) { AccountKey = Converter.CastToInt(row["ACCOUNTKEY"]) };
            Bill.BillKey = Converter.CastToInt(row["BILLKEY"]);
            LineItem = new LineItem(UserInfo) { LineItemKey = Converter.CastToLong(row["LINEITEMKEY"]) };
            IsWaiveAll = Converter.StringToBoolean(row["WAIVEALL"]);
            IsCancelReBillRun = Converter.StringToBoolean(row["CANCELREBILL"]);
            IsSubmittedForApproval = Converter.StringToBoolean(row["SUBMITTEDFORAPPROVAL"]);
            TotalNumberOfAccounts = Converter.CastToInt(row["TOTALNUMBEROFACCOUNTS"]);
            NumberOfAccounts = Converter.CastToInt(row["NUMBEROFACCOUNTS"]);
            NumberOfExceptions = Converter.CastToInt(row["NUMBEROFEXCEPTIONS"]);
            RunAverage = Converter.CastToDouble(row["RUNAVERAGE"]);
            TotalAmount = Converter.ConvertToDecimal(row["TOTALAMOUNT"]);
            StartDateTime = Converter.CastToDateTime(row["STARTDTTM"]);
            StopDateTime = Converter.CastToDateTime(row["STOPDTTM"]);

            int adjustmentKey = Converter.CastToInt(row["ADJUSTMENTKEY"]);
            if (adjustmentKey <= 1)
                Adjustment = null;
            else if (Adjustment == null || Adjustment.AdjustmentKey != adjustmentKey)
            {
                var adjustment = new Adjustment(UserInfo);
                var result = adjustment.LoadByKey(adjustmentKey);
                if (result.HasFailed)
                    return result;
                Adjustment = adjustment;
            }
            return Result.Success;
        }

        /// <summary>Writes the run's figures.</summary>
        public Result Update()
        {
            try
            {
                Execute("UPDATE BILLING.PENALTY SET TOTALNUMBEROFACCOUNTS = @Total, NUMBEROFACCOUNTS = @Accounts, NUMBEROFEXCEPTIONS = @Exceptions, " +
                        "RUNAVERAGE = @Average, TOTALAMOUNT = @Amount, STARTDTTM = @Start, STOPDTTM = @Stop WHERE PENALTYKEY = @Key",
                    P("Total", TotalNumberOfAccounts), P("Accounts", NumberOfAccounts), P("Exceptions", NumberOfExceptions), P("Average", RunAverage),
                    P("Amount", TotalAmount), P("Start", StartDateTime), P("Stop", StopDateTime), P("Key", PenaltyKey));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 2, ResultSeverity.Error, "Penalty run " + PenaltyKey + " not updated", e);
            }
        }

        public IPenalty ClonePenaltyRun(IAccessUser user)
        {
            var clone = new Penalty(user) { PenaltyKey = PenaltyKey, BatchFlags = BatchFlags };
            clone.Load().Assert();
            return clone;
        }

        public string GetPenaltyKeyWhereClause(string alias, ref DBParameterCollection parameters)
        {
            string column = (string.IsNullOrEmpty(alias) ? string.Empty : alias + ".") + "PENALTYKEY";
            if (ReversalOfRun.PenaltyKey <= 1)
                return column + " > 1";
            if (parameters == null)
                parameters = new DBParameterCollection();
            parameters.Add(new DBParameter("@ReversalOfPenaltyKey", ReversalOfRun.PenaltyKey, DbType.Int32));
            return column + " = @ReversalOfPenaltyKey";
        }

        public string GetEntityKey(DBParameterCollection parameters)
        {
            var conditions = new List<string>();
            if (Account.AccountKey > 1)
            {
                parameters.Add(new DBParameter("@EntityAccountKey", Account.AccountKey, DbType.Int32));
                conditions.Add("PagedAccounts.AccountKey = @EntityAccountKey");
            }
            if (Bill.BillKey > 1)
            {
                parameters.Add(new DBParameter("@EntityBillKey", Bill.BillKey, DbType.Int32));
                conditions.Add("Bill.BillKey = @EntityBillKey");
            }
            if (LineItem.LineItemKey > 1)
            {
                parameters.Add(new DBParameter("@EntityLineItemKey", LineItem.LineItemKey, DbType.Int64));
                conditions.Add("LineItem.LineItemKey = @EntityLineItemKey");
            }
            return conditions.Count == 0 ? "1 = 1" : "(" + string.Join(" AND ", conditions) + ")";
        }
    }
}
