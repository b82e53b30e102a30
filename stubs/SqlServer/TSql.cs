// Stand-in for SQL Server for this project's tests and start script, not part of the product.
// Rewrites the T-SQL that the product sends (SqlCommandTextProvider) into PostgreSQL: only what those queries need.
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class TSql
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>
        /// Unlike SQL Server, which parses T-SQL, only these textual forms are rewritten. WITH
        /// (NOLOCK) is dropped, so no uncommitted rows are read, and DATEDIFF gives elapsed seconds
        /// floored rather than second boundaries crossed.
        /// </summary>
        static readonly (Regex Pattern, string Replacement)[] Rules =
        {
            (new Regex(@"\bWITH\s*\(\s*NOLOCK\s*\)", Options), ""),
            (new Regex(@"\bDATEDIFF\s*\(\s*SECOND\s*,\s*([\w.]+)\s*,\s*GETDATE\s*\(\s*\)\s*\)", Options),
                "CAST(FLOOR(EXTRACT(EPOCH FROM LOCALTIMESTAMP - $1)) AS integer)"),
            (new Regex(@"\bCONVERT\s*\(\s*FLOAT\s*,\s*GETDATE\s*\(\s*\)\s*-\s*([\w.]+)\s*\)", Options),
                "CAST(EXTRACT(EPOCH FROM LOCALTIMESTAMP - $1) / 86400 AS double precision)"),
            (new Regex(@"\bGETDATE\s*\(\s*\)", Options), "LOCALTIMESTAMP"),
            (new Regex(@"\bISNULL\s*\(", Options), "COALESCE("),
            (new Regex(@"\bAS\s+DATETIME\b", Options), "AS timestamp"),
            (new Regex(@"\+(\s*'[^']*'\s*)\+", Options), "||$1||"),
        };
        /// <summary>
        /// TOP is honoured only as a plain number right after the leading SELECT.
        /// </summary>
        static readonly Regex Top = new Regex(@"^(\s*SELECT\s+)TOP\s+(\d+)\s", Options);
        static readonly Regex ScopeIdentity = new Regex(@"\bSCOPE_IDENTITY\s*\(\s*\)", Options);
        static readonly Regex Insert = new Regex(@"^\s*INSERT\b", Options);
        static readonly Regex Comments = new Regex(@"--[^\n]*|/\*.*?\*/", RegexOptions.Singleline);

        public static bool IsInsert(string statement) => Insert.IsMatch(statement);

        // The statements of a batch, split at semicolons outside strings and comments.
        public static List<string> Split(string sql)
        {
            var statements = new List<string>();
            int start = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                    i = sql.IndexOf('\'', i + 1);
                else if (string.CompareOrdinal(sql, i, "--", 0, 2) == 0)
                    i = sql.IndexOf('\n', i);
                else if (string.CompareOrdinal(sql, i, "/*", 0, 2) == 0)
                    i = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                else if (sql[i] == ';')
                {
                    statements.Add(sql.Substring(start, i - start));
                    start = i + 1;
                }
                if (i < 0)
                    break;
            }
            statements.Add(sql.Substring(start));
            return statements.FindAll(s => !string.IsNullOrWhiteSpace(Comments.Replace(s, "")));
        }

        // One statement in PostgreSQL; scopeIdentity is the id that an earlier INSERT of the batch made, or null.
        public static string ToPostgres(string statement, object scopeIdentity)
        {
            foreach (var (pattern, replacement) in Rules)
                statement = pattern.Replace(statement, replacement);
            statement = ScopeIdentity.Replace(statement, $"CAST({scopeIdentity ?? "NULL"} AS numeric)");
            Match top = Top.Match(statement);
            if (top.Success)
                statement = Top.Replace(statement, "$1") + "\nLIMIT " + top.Groups[2].Value;
            return statement;
        }
    }
}
