// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Welririx.Core.Data;

namespace Welririx.Core.Data.Provider.Dialect
{
    /// <summary>Renders the vendor-specific pieces of SQL; the database runs in Oracle mode.</summary>
    public class Dialect
    {
        public string RenderUpperFunction(string expression)
        {
            return "UPPER(" + expression + ")";
        }

        public string RenderUpperExpression(string expression)
        {
            return RenderUpperFunction(expression);
        }

        /// <summary>The dialect of the default provider.</summary>
        public static Dialect Current { get; } = new Dialect();

        /// <summary>A case-insensitive comparison: UPPER(expression) = UPPER(value).</summary>
        public string RenderUpperExpression(string expression, string value)
        {
            return RenderUpperFunction(expression) + " = " + RenderUpperFunction(value);

        }

        /// <summary>UPPER(expression) compared with value (a literal or a parameter).</summary>
        public string RenderUpperExpression(string expression, ComparisonOperator comparison, string value)
        {
            return RenderUpperFunction(expression) + (comparison == ComparisonOperator.NotEquals ? " <> " : " = ") + value;
        }

        /// <summary>UPPER(expression) IN (values) or NOT IN (values).</summary>
        public string RenderUpperExpression(string expression, ArrayComparisonOperator comparison, string[] values)
        {
            return RenderUpperFunction(expression) + (comparison == ArrayComparisonOperator.NotIn ? " NOT IN (" : " IN (") + string.Join(", ", values) + ")";
        }

        public string RenderNullFunction()
        {
            return "NVL";
        }

        public string RenderNullExpression(string expression, object replacement)
        {
            return RenderNullFunction() + "(" + expression + ", " + System.Convert.ToString(replacement, System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// The condition "column op value" on a date that may be empty, where an empty date is open
        /// and passes (a mandate with no expiry date is in force). The only caller, the prenote
        /// query, gives the current date as both nullValue and value, so substituting nullValue
        /// ("NVL(column, nullValue) op value") would make an empty date fail a strict comparison.
        /// </summary>
        public string RenderNullDateExpression(string column, string nullValue, Welririx.Core.Data.ComparisonOperator comparison, string value)
        {
            string op;
            switch (comparison)
            {
                case Welririx.Core.Data.ComparisonOperator.NotEquals: op = "<>"; break;
                case Welririx.Core.Data.ComparisonOperator.GreaterThan: op = ">"; break;
                case Welririx.Core.Data.ComparisonOperator.GreaterThanEqual: op = ">="; break;
                case Welririx.Core.Data.ComparisonOperator.LessThan: op = "<"; break;
                case Welririx.Core.Data.ComparisonOperator.LessThanEqual: op = "<="; break;
                default: op = "="; break;
            }
            return "(" + column + " IS NULL OR " + column + " " + op + " " + value + ")";

        }

        /// <summary>The key that the last insert into the table took from its sequence.</summary>
        public string RenderIdentityCurrentValueExpression(string schema, string table)
        {
            return schema + ".ZEQ_" + table + ".CURRVAL";
        }

        public string RenderCurrentDateFunction()
        {
            return "SYSDATE";
        }

        private static readonly Regex DeleteWithoutFrom = new Regex(@"^(\s*DELETE)(\s+)(?!FROM\b)(?=[\w.]+\s)", RegexOptions.IgnoreCase);
        private static readonly Regex SetColumnList = new Regex(@"\bSET\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex MergeHead = new Regex(@"^\s*MERGE\s+INTO\s+(?<target>[\w.]+(\s+(?!USING\b)\w+)?)\s+USING\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex MergeOn = new Regex(@"\G\s*(?<alias>\w+)\s+ON\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex MergeMatched = new Regex(@"\G\s*WHEN\s+MATCHED\s+THEN\s+UPDATE\s+SET\b", RegexOptions.IgnoreCase);
        private static readonly Regex EqualsBracket = new Regex(@"\G\s*=\s*\(");
        private static readonly Regex SelectHead = new Regex(@"^\s*SELECT\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// The statement in the forms that MariaDB parses: the Oracle forms it lacks are rewritten.
        /// DELETE table WHERE gets its FROM; SET (c1, ..., cn) = (SELECT e1, ..., en FROM rest)
        /// becomes one scalar subquery a column; MERGE INTO t USING (sub) s ON (cond) WHEN MATCHED
        /// THEN UPDATE SET ... becomes UPDATE t, (sub) s SET ... WHERE cond.
        /// </summary>
        public string Translate(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;
            sql = DeleteWithoutFrom.Replace(sql, "$1 FROM$2");
            sql = TranslateMerge(sql);
            for (Match match = SetColumnList.Match(sql); match.Success; match = SetColumnList.Match(sql, match.Index + 3))
                sql = TranslateSetColumnList(sql, match);
            return sql;
        }

        private static string TranslateMerge(string sql)
        {
            Match head = MergeHead.Match(sql);
            if (!head.Success)
                return sql;
            int subEnd = ClosingBracket(sql, head.Index + head.Length - 1);
            if (subEnd < 0)
                return sql;
            Match on = MergeOn.Match(sql, subEnd + 1);
            if (!on.Success)
                return sql;
            int condEnd = ClosingBracket(sql, on.Index + on.Length - 1);
            if (condEnd < 0)
                return sql;
            Match matched = MergeMatched.Match(sql, condEnd + 1);
            if (!matched.Success)
                return sql;
            string source = sql.Substring(head.Index + head.Length - 1, subEnd - (head.Index + head.Length - 1) + 1);
            string condition = sql.Substring(on.Index + on.Length, condEnd - (on.Index + on.Length));
            return "UPDATE " + head.Groups["target"].Value + ", " + source + " " + on.Groups["alias"].Value
                + " SET" + sql.Substring(matched.Index + matched.Length) + " WHERE " + condition;
        }

        private static string TranslateSetColumnList(string sql, Match match)
        {
            int columnsEnd = ClosingBracket(sql, match.Index + match.Length - 1);
            if (columnsEnd < 0)
                return sql;
            Match equals = EqualsBracket.Match(sql, columnsEnd + 1);
            if (!equals.Success)
                return sql;
            int valueStart = equals.Index + equals.Length - 1;
            int valueEnd = ClosingBracket(sql, valueStart);
            if (valueEnd < 0)
                return sql;
            List<string> columns = SplitTopLevel(sql.Substring(match.Index + match.Length, columnsEnd - match.Index - match.Length), 0, out _);
            string value = sql.Substring(valueStart + 1, valueEnd - valueStart - 1);
            var set = new StringBuilder();
            if (columns.Count == 1)
                set.Append(columns[0].Trim()).Append(" = (").Append(value).Append(")");
            else
            {
                Match select = SelectHead.Match(value);
                if (!select.Success)
                    return sql;
                List<string> expressions = SplitTopLevel(value, select.Length, out int fromIndex);
                if (fromIndex < 0 || expressions.Count != columns.Count)
                    return sql;
                for (int i = 0; i < columns.Count; i++)
                    set.Append(i == 0 ? "" : ", ").Append(columns[i].Trim()).Append(" = (SELECT ").Append(expressions[i].Trim())
                        .Append(" ").Append(value.Substring(fromIndex)).Append(")");
            }
            return sql.Substring(0, match.Index) + "SET " + set + sql.Substring(valueEnd + 1);
        }

        /// <summary>
        /// The text from start split at its commas outside brackets and quotes, up to the end or to
        /// the first FROM outside brackets (whose index is handed out, or -1).
        /// </summary>
        private static List<string> SplitTopLevel(string text, int start, out int fromIndex)
        {
            var parts = new List<string>();
            int depth = 0, partStart = start;
            fromIndex = -1;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'')
                    i = text.IndexOf('\'', i + 1) < 0 ? text.Length : text.IndexOf('\'', i + 1);
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0)
                {
                    parts.Add(text.Substring(partStart, i - partStart));
                    partStart = i + 1;
                }
                else if (depth == 0 && (i == 0 || !char.IsLetterOrDigit(text[i - 1]) && text[i - 1] != '_')
                    && string.Compare(text, i, "FROM", 0, 4, System.StringComparison.OrdinalIgnoreCase) == 0
                    && (i + 4 == text.Length || !char.IsLetterOrDigit(text[i + 4]) && text[i + 4] != '_'))
                {
                    fromIndex = i;
                    break;
                }
            }
            parts.Add(text.Substring(partStart, (fromIndex < 0 ? text.Length : fromIndex) - partStart));
            return parts;
        }

        /// <summary>The index of the bracket that closes the one at open, quotes skipped; -1 if none.</summary>
        private static int ClosingBracket(string text, int open)
        {
            int depth = 0;
            for (int i = open; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'')
                {
                    i = text.IndexOf('\'', i + 1);
                    if (i < 0) return -1;
                }
                else if (c == '(') depth++;
                else if (c == ')' && --depth == 0) return i;
            }
            return -1;
        }
    }
}
