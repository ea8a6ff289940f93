// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>A delinquency milestone (BILLING.DELINQUENCYMILESTONE) and its action setups (BILLING.DELINQUENCYMS... tables).</summary>
    public class DelinquencyMilestone : Component, IDelinquencyMilestone
    {
        private DataRow _row;
        private IDelinquencyScheme _scheme;
        private readonly Dictionary<string, object> _actions = new Dictionary<string, object>();
        private readonly Dictionary<string, IDelinquencyMilestone> _links = new Dictionary<string, IDelinquencyMilestone>();

        public DelinquencyMilestone(IAccessUser user) : base(user)
        {
        }

        public int MilestoneKey { get; set; }
        public bool IsLoaded { get { return _row != null; } }
        public string Code { get { return Text("CODE"); } }
        public string Level { get { return Text("DELINQUENCYLEVEL"); } }
        public int DisplayOrder { get { return Number("DISPLAYORDER"); } }
        public bool IsCollectionsEligible { get { return Converter.StringToBoolean(Value("COLLECTIONSELIGIBLEFLAG")); } }
        public bool IsLienEligible { get { return Converter.StringToBoolean(Value("LIENELIGIBLEFLAG")); } }
        public FormulaOrValue DurationSpecifier { get { return Specifier("DURATIONSPECIFIER"); } }
        public IEventHandler DurationFormula { get { return Formula("DURATIONFORMULAKEY"); } }
        public int Duration { get { return Number("DURATION"); } }
        public CalculateDaysType_CB DurationDayType { get { return (CalculateDaysType_CB)Char("DURATIONDAYTYPE", 'C'); } }
        public int DueAfter { get { return Number("DUEAFTER"); } }
        public CalculateDaysType_CB DueAfterDayType { get { return (CalculateDaysType_CB)Char("DUEAFTERDAYTYPE", 'C'); } }
        public CalculateDaysType_CBF DueDateEndOnValidDayType { get { return (CalculateDaysType_CBF)Char("DUEDATEVALIDDAYTYPE", 'F'); } }
        public DirectionBackwardForward DueDateSearchDirection { get { return (DirectionBackwardForward)Char("DUEDATESEARCHDIRECTION", 'F'); } }
        public FormulaOrValue ResolveSpecifier { get { return Specifier("RESOLVESPECIFIER"); } }
        public IEventHandler ResolveFormula { get { return Formula("RESOLVEFORMULAKEY"); } }
        public decimal ResolveBelowAmount { get { return Converter.ConvertToDecimal(Value("RESOLVEBELOWAMT")); } }
        public FormulaOrValue ResolutionCodeSpecifier { get { return Specifier("RESOLUTIONCODESPECIFIER"); } }
        public IEventHandler ResolutionCodeFormula { get { return Formula("RESOLUTIONCODEFORMULAKEY"); } }
        public CodeReference ResolutionCode { get { return new CodeReference { Code = Text("RESOLUTIONCODE") }; } }
        public CodeReference LienResolutionCode { get { return new CodeReference { Code = Text("LIENRESOLUTIONCODE") }; } }
        public CodeReference CollectionsResolutionCode { get { return new CodeReference { Code = Text("COLLECTIONSRESOLUTIONCODE") }; } }
        public FormulaOrValue NextMilestoneSpecifier { get { return Specifier("NEXTMILESTONESPECIFIER"); } }
        public IEventHandler NextMilestoneFormula { get { return Formula("NEXTMILESTONEFORMULAKEY"); } }
        public IDelinquencyMilestone NextMilestone { get { return Link("NEXTMILESTONEKEY"); } }
        public FormulaOrValue DecrementMilestoneSpecifier { get { return Specifier("DECREMENTMSSPECIFIER"); } }
        public IEventHandler DecrementMilestoneFormula { get { return Formula("DECREMENTMSFORMULAKEY"); } }
        public IDelinquencyMilestone DecrementMilestone { get { return Link("DECREMENTMSKEY"); } }
        public FormulaOrValue AutoDecrementMSSpecifier { get { return Specifier("AUTODECREMENTMSSPECIFIER"); } }
        public IEventHandler AutoDecrementMSFormula { get { return Formula("AUTODECREMENTMSFORMULAKEY"); } }
        public IDelinquencyMilestone AutoDecrementMilestone { get { return Link("AUTODECREMENTMSKEY"); } }
        public decimal AutoDecrementBelowAmount { get { return Converter.ConvertToDecimal(Value("AUTODECREMENTBELOWAMT")); } }
        public FormulaOrValue ReversePayMilestoneSpecifier { get { return Specifier("REVERSEPAYMSSPECIFIER"); } }
        public IEventHandler ReversePayMilestoneFormula { get { return Formula("REVERSEPAYMSFORMULAKEY"); } }
        public IDelinquencyMilestone ReversePayMilestone { get { return Link("REVERSEPAYMSKEY"); } }

        public IDelinquencyScheme Scheme
        {
            get
            {
                if (_scheme == null)
                {
                    var scheme = new DelinquencyScheme(UserInfo) { SchemeKey = Number("SCHEMEKEY") };
                    scheme.LoadByKey();
                    _scheme = scheme;
                }
                return _scheme;
            }
        }

        public IEnumerable<IDelinquencyMSOneoffCharge> DelinquencyMSOneoffCharges { get { return Actions<IDelinquencyMSOneoffCharge>("DELINQUENCYMSONEOFFCHARGE", r => new DelinquencyMSOneoffCharge(UserInfo, r)); } }
        public IEnumerable<IDelinquencyMSOneoffPenalty> DelinquencyMSOneoffPenalties { get { return Actions<IDelinquencyMSOneoffPenalty>("DELINQUENCYMSONEOFFPENALTY", r => new DelinquencyMSOneoffPenalty(UserInfo, r)); } }
        public IEnumerable<IDelinquencyMSAlert> DelinquencyMSAlerts { get { return Actions<IDelinquencyMSAlert>("DELINQUENCYMSALERT", r => new DelinquencyMSAlert(UserInfo, r)); } }
        public IEnumerable<IDelinquencyMSCreditRate> DelinquencyMSCreditRates { get { return Actions<IDelinquencyMSCreditRate>("DELINQUENCYMSCREDITRATE", r => new DelinquencyMSCreditRate(UserInfo, r)); } }
        public IEnumerable<IDelinquencyMSDeposit> DelinquencyMSDepoists { get { return Actions<IDelinquencyMSDeposit>("DELINQUENCYMSDEPOSIT", r => new DelinquencyMSDeposit(UserInfo, r)); } }
        public IEnumerable<IDelinquencyMSLog> DelinquencyMSLogs { get { return Actions<IDelinquencyMSLog>("DELINQUENCYMSLOG", r => new DelinquencyMSLog(UserInfo, r)); } }
        public IEnumerable<IDelinquencyMSNotice> DelinquencyMSNotices { get { return Actions<IDelinquencyMSNotice>("DELINQUENCYMSNOTICE", r => new DelinquencyMSNotice(UserInfo, r)); } }
        public IEnumerable<IDelinquencyMSServiceRequest> DelinquencyMSServiceRequests { get { return Actions<IDelinquencyMSServiceRequest>("DELINQUENCYMSSERVICEREQUEST", r => new DelinquencyMSServiceRequest(UserInfo, r)); } }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.DELINQUENCYMILESTONE WHERE MILESTONEKEY = @Key", P("Key", MilestoneKey));
            if (row == null)
                return Result.NoDataFound;
            Fill(row);
            return Result.Success;
        }

        internal void Fill(DataRow row)
        {
            _row = row;
            MilestoneKey = Converter.CastToInt(row["MILESTONEKEY"]);
            _scheme = null;
            _actions.Clear();
            _links.Clear();
        }

        private object Value(string column)
        {
            return _row == null ? null : _row[column];
        }

        private string Text(string column)
        {
            return Converter.CastToString(Value(column));
        }

        private int Number(string column)
        {
            return Converter.CastToInt(Value(column));
        }

        private char Char(string column, char none)
        {
            var text = Text(column);
            return text.Length == 0 ? none : text[0];
        }

        private FormulaOrValue Specifier(string column)
        {
            return (FormulaOrValue)Char(column, 'V');
        }

        private IEventHandler Formula(string column)
        {
            return new FormulaEventHandler(UserInfo, Number(column));
        }

        /// <summary>The milestone the key column points to (key 1, unloaded, for none).</summary>
        private IDelinquencyMilestone Link(string column)
        {
            IDelinquencyMilestone milestone;
            if (!_links.TryGetValue(column, out milestone))
            {
                var linked = new DelinquencyMilestone(UserInfo) { MilestoneKey = Math.Max(1, Number(column)) };
                if (linked.MilestoneKey > 1)
                    linked.LoadByKey();
                _links[column] = milestone = linked;
            }
            return milestone;
        }

        private IEnumerable<T> Actions<T>(string table, Func<DataRow, T> create)
        {
            object list;
            if (!_actions.TryGetValue(table, out list))
            {
                list = Query("SELECT * FROM BILLING." + table + " WHERE MILESTONEKEY = @Key ORDER BY DISPLAYORDER", P("Key", MilestoneKey))
                    .Rows.Cast<DataRow>().Select(create).ToList();
                _actions[table] = list;
            }
            return (List<T>)list;
        }
    }
}
