/*
 * Rewrites T-SQL into SQLite text: bracketed names become quoted, dbo prefixes and N string
 * prefixes go, and the system schema maps to main or the attached schema. CONVERT to a date type
 * yields its bare argument, ignoring the style SQL Server parses by, and only the first TOP n
 * becomes a LIMIT n at the batch's end.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace A3ERPSqlServer
{
    /// <summary>
    /// Turns the T-SQL the project sends into SQLite. Only text outside string literals is
    /// rewritten, except CONVERT(datetime, 'literal', style), which becomes the literal.
    /// </summary>
    public static class SqlTranslator
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private static readonly Regex ConvertDate = new Regex(
            @"\bCONVERT\s*\(\s*(?:datetime2?|smalldatetime|date)\s*,\s*('(?:[^']|'')*'|@\w+)\s*(?:,\s*\d+\s*)?\)", Options);
        private static readonly Regex Top = new Regex(@"\bselect(\s+distinct)?\s+top\s*(?:\(\s*(\d+)\s*\)|(\d+))\s*", Options);
        private static readonly Regex Brackets = new Regex(@"\[([^\]]*)\]");
        private static readonly Regex SystemSchema = new Regex(@"(?<![\w$])""?A3ERP\$SISTEMA""?\s*\.\s*(?:""?dbo""?\s*\.\s*|\.\s*)?", Options);
        private static readonly Regex Dbo = new Regex(@"(?<![\w$"".])""?dbo""?\s*\.\s*(?=[\w""])", Options);
        private static readonly Regex NationalPrefix = new Regex(@"(?<![\w$@#])N$", Options);

        public static string Translate(string sql, bool systemCatalog)
        {
            sql = ConvertDate.Replace(sql, "$1");
            var output = new StringBuilder();
            string limit = null;
            int position = 0;
            while (position < sql.Length)
            {
                int quote = sql.IndexOf('\'', position);
                if (quote < 0)
                {
                    quote = sql.Length;
                }
                string code = sql.Substring(position, quote - position);
                if (quote < sql.Length)
                {
                    code = NationalPrefix.Replace(code, "");
                }
                if (limit == null)
                {
                    Match top = Top.Match(code);
                    if (top.Success)
                    {
                        limit = top.Groups[2].Success ? top.Groups[2].Value : top.Groups[3].Value;
                        code = code.Substring(0, top.Index) + "select" + top.Groups[1].Value + " " + code.Substring(top.Index + top.Length);
                    }
                }
                output.Append(TranslateCode(code, systemCatalog));
                if (quote >= sql.Length)
                {
                    break;
                }
                int end = quote + 1;
                while (end < sql.Length)
                {
                    if (sql[end] == '\'' && end + 1 < sql.Length && sql[end + 1] == '\'')
                    {
                        end += 2;
                    }
                    else if (sql[end] == '\'')
                    {
                        break;
                    }
                    else
                    {
                        end++;
                    }
                }
                end = end < sql.Length ? end + 1 : sql.Length;
                output.Append(sql, quote, end - quote);
                position = end;
            }

            string result = output.ToString();
            if (limit != null)
            {
                result = result.TrimEnd(' ', '\t', '\r', '\n', ';') + " LIMIT " + limit;
            }
            return result;
        }

        private static string TranslateCode(string code, bool systemCatalog)
        {
            code = Brackets.Replace(code, "\"$1\"");
            string schema = systemCatalog ? "main." : "\"" + SqliteHost.SystemName + "\".";
            code = SystemSchema.Replace(code, m => schema);
            return Dbo.Replace(code, "");
        }
    }
}
