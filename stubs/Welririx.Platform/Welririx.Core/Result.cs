// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core
{
    /// <summary>
    /// The outcome of a platform call. Results add up with +: the worse severity wins and the
    /// descriptions are joined. Warnings and "no data found" still count as success.
    /// </summary>
    public class Result : IEnumerable<Result>
    {
        /// <summary>The single results a sum was made of (a plain result is its own only entry).</summary>
        private List<Result> _entries;

        public static Result Success { get { return new Result(); } }

        public static Result NoDataFound { get { return new Result(0, ResultSeverity.NoDataFound, "No data found"); } }

        public Result()
        {
            Severity = ResultSeverity.Success;
            Description = string.Empty;
        }

        public Result(long code, ResultSeverity severity, string description)
            : this(null, code, severity, description, null)
        {
        }

        public Result(long code, ResultSeverity severity, string description, Exception exception)
            : this(null, code, severity, description, exception)
        {
        }

        public Result(long code, string description)
            : this(null, code, ResultSeverity.Error, description, null)
        {
        }

        public Result(long code, string description, Exception exception)
            : this(null, code, ResultSeverity.Error, description, exception)
        {
        }

        public Result(long code, ResultSeverity severity, Exception exception)
            : this(null, code, severity, null, exception)
        {
        }

        public Result(object source, long code, ResultSeverity severity, string description)
            : this(source, code, severity, description, null)
        {
        }

        public Result(object source, long code, ResultSeverity severity, Exception exception)
            : this(source, code, severity, null, exception)
        {
        }

        public Result(object source, long code, ResultSeverity severity, string description, Exception exception)
        {
            Source = source;
            Code = code;
            Severity = severity;
            Exception = exception;
            Description = description ?? (exception != null ? exception.Message : string.Empty);
            if (exception != null && description != null)
                Description += ": " + exception.Message;
        }

        public object Source { get; set; }
        public long Code { get; private set; }
        public ResultSeverity Severity { get; private set; }
        public string Description { get; private set; }
        public string Message { get { return Description; } }
        public Exception Exception { get; private set; }

        public bool IsSuccess { get { return Severity <= ResultSeverity.Warning; } }
        public bool HasFailed { get { return !IsSuccess; } }
        public bool IsNoDataFound { get { return Severity == ResultSeverity.NoDataFound; } }

        /// <summary>Throws a ResultException when the result has failed.</summary>
        public Result Assert()
        {
            if (HasFailed)
                throw new ResultException(this);
            return this;
        }

        public Result Assert(string message)
        {
            if (HasFailed)
                throw new ResultException(new Result(Source, Code, Severity, message + ": " + Description, Exception));
            return this;
        }

        /// <summary>The sum of the entries that do not match the condition (success for none).</summary>
        public Result GetResultChainWhereNot(Func<Result, bool> condition)
        {
            Result sum = Success;
            foreach (var entry in this.Where(e => !condition(e)))
                sum += entry;
            return sum;
        }

        public IEnumerator<Result> GetEnumerator()
        {
            return (_entries ?? new List<Result> { this }).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static Result operator +(Result left, Result right)
        {
            if (left == null) return right ?? Success;
            if (right == null) return left;
            var worse = right.Severity > left.Severity ? right : left;
            var other = ReferenceEquals(worse, left) ? right : left;
            var sum = new Result(worse.Source, worse.Code, worse.Severity, worse.Description, null) { Exception = worse.Exception ?? other.Exception };
            if (!string.IsNullOrEmpty(other.Description) && other.Description != worse.Description)
                sum.Description = string.IsNullOrEmpty(sum.Description) ? other.Description : sum.Description + Environment.NewLine + other.Description;
            sum._entries = left.Concat(right).Where(r => r.Severity != ResultSeverity.Success || r.Code != 0 || !string.IsNullOrEmpty(r.Description)).ToList();
            return sum;
        }

        public override string ToString()
        {
            return Severity + (Code != 0 ? " " + Code : "") + (string.IsNullOrEmpty(Description) ? "" : ": " + Description);
        }
    }
}
