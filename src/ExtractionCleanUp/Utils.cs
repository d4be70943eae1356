/*
 * Shared T-SQL helpers built on ScriptDom: parsing text into a script, turning a fragment's token
 * range back into text, collecting comments from a range, rewriting names and variables token by
 * token, and folding single-assignment variables into their uses. The fragment helpers read
 * ScriptTokenStream, whose indices span the whole parsed script, so FirstTokenIndex and
 * LastTokenIndex pick the fragment's slice inclusively. ParseSql and ToSqlString feed
 * ArrangeSourceCode, while ReplaceSqlVariables works on plain text with regular expressions.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;

using System;
using System.Collections.Generic;
using System.Text;

using System.ComponentModel.Design;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;


namespace ToolsResearch
{
    public static class Utils
    {
        public static string IDENTIFIERS_CSV;

        /// <summary>
        /// Returns the parsed script, which is null when the parser's result is not a TSqlScript,
        /// together with the error list; callers check both.
        /// </summary>
        public static (TSqlScript script, IList<ParseError> errors) ParseSql(string procText)
        {
            var parser = new TSql150Parser(true); // true is to set initial quoted identifiers on

            IList<ParseError> errors;

            using var reader = new StringReader(procText);

            return (parser.Parse(reader, out errors) as TSqlScript, errors);

        }

        /// <summary>
        /// For Extraction Code
        /// </summary>
        public static string ToSqlString(this TSqlFragment fragment, int? startToken = null, bool fixComment = false)
        {
            StringBuilder sb = new StringBuilder("");

            var scriptTokenStream = fragment.ScriptTokenStream.ToList();

            // startToken is an absolute index into the script token stream; without it the text
            // starts at the fragment's first token.
            int startIdx = startToken.HasValue ? startToken.Value : fragment.FirstTokenIndex;

            // The count includes both ends, e.g. start 10 and LastTokenIndex 14 copy 5 tokens;
            // joining token text keeps whitespace and comments as written.
            var fragmentTokenStream = scriptTokenStream.GetRange(startIdx, (fragment.LastTokenIndex - startIdx + 1));

            if (fixComment)
            {
                foreach (TSqlParserToken token in fragmentTokenStream)
                {
                    // Only block comments go through FixComment; line comments and all other
                    // tokens are copied unchanged.
                    if (token.TokenType == TSqlTokenType.MultilineComment)
                    {
                        sb.Append(FixComment(token.Text));
                    }
                    else
                    {
                        sb.Append(token.Text);
                    }
                }
            }
            else
            {
                foreach (TSqlParserToken token in fragmentTokenStream)
                {
                    sb.Append(token.Text);
                }
            }

            return sb.ToString();
        }

        public static string FixComment(string multilineComment)
        {
            if (multilineComment.IndexOf("/*", 2) != -1)
            {
                return "/*" + multilineComment.Replace("/*", "**").Replace("*/", "**") + "*/";
            }

            return multilineComment;
        }

        /// <summary>
        /// Returns only the comments found in the inclusive range start..end, one per line; with
        /// javascript true every -- in a line comment becomes //, so -- note gives // note.
        /// </summary>
        public static string ToStringSQLComments(this TSqlFragment fragment, int start, int end, bool javascript = true)
        {
            var commentsPre = "";

            var scriptTokenStream = fragment.ScriptTokenStream.ToList();

            var fragmentTokenStream = scriptTokenStream.GetRange(start, (end - start + 1));

            foreach (TSqlParserToken token in fragmentTokenStream)
            {
                if (token.TokenType == TSqlTokenType.MultilineComment)
                {
                    commentsPre += token.Text + "\n";
                }
                else if (token.TokenType == TSqlTokenType.SingleLineComment)
                {
                    if (javascript)
                    {
                        commentsPre += token.Text.Replace("--", "//") + "\n";
                    }
                    else
                    {
                        commentsPre += token.Text + "\n";
                    }
                }
            }

            return commentsPre;
        }

        public static string ToSnowSqlString(this TSqlFragment fragment,
                                                  string schema = "",
                                                  string tablename = "",
                                                  bool escapeVariables = false,
                                                  List<string> selectElement = null,
                                                  string objectType = "")
        {
            var sqlString = "";

            var scriptTokenStream = fragment.ScriptTokenStream.ToList();

            var fragmentTokenStream = scriptTokenStream.GetRange(fragment.FirstTokenIndex, (fragment.LastTokenIndex - fragment.FirstTokenIndex + 1));

            foreach (TSqlParserToken token in fragmentTokenStream)
            {
                TSqlTokenType tokenType = token.TokenType;

                // For views, plain identifiers also go through the bracketed-name clean-up.
                if (objectType == "view" && tokenType == TSqlTokenType.Identifier)
                {
                    tokenType = TSqlTokenType.QuotedIdentifier;
                }

                switch (tokenType)
                {
                    case TSqlTokenType.Variable:

                        if (escapeVariables)
                        {
                            sqlString += "?";
                        }
                        else
                        {
                            sqlString += token.Text.Replace("@", "").ToUpper();
                        }

                        break;
                    case TSqlTokenType.QuotedIdentifier:

                        // Brackets go first, then characters not allowed in a plain name are
                        // dropped or spelled out in this order; 's and 'd are removed before a
                        // lone quote, so [Customer's Name] gives CustomerName and [% Done] gives
                        // PERCENTAGEDone.
                        string adjustedText1 = token.Text.Replace("[", "").Replace("]", "").Trim();

                        string adjustedText2 = adjustedText1.Replace(" ", "")
                                                            .Replace(",", "")
                                                            .Replace("'s", "")
                                                            .Replace("'d", "")
                                                            .Replace("'", "")
                                                            .Replace("-", "")
                                                            .Replace("?", "")
                                                            .Replace("%", "PERCENTAGE")
                                                            .Replace("*", "$")
                                                            .Replace("#", "NUMBER")
                                                            .Replace("+", "SUM")
                                                            .Replace(":", "")
                                                            .Replace("(", "")
                                                            .Replace(")", "")
                                                            .Replace(".", "")
                                                            .Replace("/", "OR")
                                                            .Replace(">", "GREATERTHAN")
                                                            .Replace("<", "LOWERTHAN")
                                                            .Replace("&", "AND")
                                                            .Replace("\"", "");

                        // One leading and one trailing underscore are trimmed.
                        if (adjustedText2[0] == '_')
                        {
                            adjustedText2 = adjustedText2.Substring(1);
                        }

                        if (adjustedText2[adjustedText2.Length - 1] == '_')
                        {
                            adjustedText2 = adjustedText2.Substring(0, adjustedText2.Length - 1);
                        }


                        // TABLE, CURRENT and ORDER get a trailing underscore, sysname becomes
                        // NVARCHAR(128), and a name starting with a digit or $ gets a leading
                        // underscore, e.g. [1st Qtr] gives _1stQtr.
                        if (adjustedText2.ToLower() == "table")
                        {
                            adjustedText2 = adjustedText2 + "_";
                        }
                        else if (adjustedText2.ToLower() == "current")
                        {
                            adjustedText2 = adjustedText2 + "_";
                        }
                        else if (adjustedText2.ToLower() == "order")
                        {
                            adjustedText2 = adjustedText2 + "_";
                        }
                        else if (adjustedText2.ToLower() == "sysname")
                        {
                            adjustedText2 = "NVARCHAR(128)";
                        }
                        else if (Regex.Match(adjustedText2, @"^\d.*").Success)
                        {
                            adjustedText2 = "_" + adjustedText2;
                        }
                        else if (Regex.Match(adjustedText2, @"^\$.*").Success)
                        {
                            adjustedText2 = "_" + adjustedText2;
                        }
                        else if (adjustedText2 == "EventBeforeReport?")
                        {
                            adjustedText2 = "IsEventBeforeReport";
                        }

                        sqlString += adjustedText2;

                        break;

                    case TSqlTokenType.Identifier:

                        // MONEY is matched case-sensitively and becomes NUMERIC; a # after the
                        // first character is spelled NUMBER, so Item# gives ItemNUMBER, while a
                        // leading # as in #temp is kept; a leading quote turns every single quote
                        // into a double quote.
                        if (token.Text == "MONEY")
                        {
                            sqlString += "NUMERIC";
                        }
                        else if (token.Text.IndexOf("#") > 0)
                        {
                            sqlString += token.Text.Replace("#", "NUMBER");
                        }
                        else if (token.Text.StartsWith("'"))
                        {
                            sqlString += token.Text.Replace("'", "\"");
                        }
                        else
                        {
                            sqlString += token.Text;
                        }

                        break;
                    default:
                        sqlString += token.Text;
                        break;
                }
            }

            return sqlString;
        }

        public static bool IsEmptyString(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        public static string ReplaceSqlVariables(string sqlCode, string codeSplitter = ";")
        {
            // Code to capture and replace a variable value SET @var = [value];
            string pattern1 = @"(?<!UPDATE\s*\w+\s*)SET\s+(\$?)(\w+)\s*=\s+(.*\n*)";

            // Blank chunks are discarded and each kept chunk gets ; appended, whatever
            // codeSplitter is.
            string[] arrSqlCode = sqlCode.Split(codeSplitter);

            Dictionary<string, string> _registerVariables = new Dictionary<string, string>();

            List<string> _usedOrvalidVariables = new List<string>();

            sqlCode = string.Empty;

            foreach (var code in arrSqlCode)
            {
                if (!string.IsNullOrWhiteSpace(code))
                {
                    Match m1 = Regex.Match(code, pattern1, RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    if (m1.Success)
                    {
                        string varName = string.Empty;
                        // Group 3 is the value text up to the end of the line plus any following
                        // newlines.
                        string varValue = m1.Groups[3].Value;

                        // A $-prefixed assignment loses the $ on the assigned name in this chunk,
                        // so SET $x = 5 becomes SET x = 5, while references elsewhere still read
                        // $x; both forms are tracked under the key $x.
                        if (m1.Groups[1].Value == "$")
                        {
                            varName = m1.Groups[1].Value + m1.Groups[2].Value;
                            sqlCode += Regex.Replace(code, Regex.Escape(varName) + @"\b", m1.Groups[2].Value) + ";";
                        }
                        else
                        {
                            varName = "$" + m1.Groups[2].Value;
                            sqlCode += code + ";";
                        }

                        // Example: SET $y = 1 then SET $y = 2 moves $y to the used list, and a
                        // third SET does not register it again.
                        if (_registerVariables.ContainsKey(varName))
                        {
                            // Variables registered are not used, so it can be removed.
                            _usedOrvalidVariables.Add(varName);

                            _registerVariables.Remove(varName);
                        }
                        else if (!_usedOrvalidVariables.Contains(varName))
                        {
                            _registerVariables.Add(varName, varValue);
                        }
                    }
                    else
                    {
                        sqlCode += code + ";";
                    }
                }
            }

            if (_registerVariables.Count > 0)
            {
                // Remove All unused to initialisation of variables and their references
                foreach (var variable in _registerVariables)
                {
                    // Comment Initialisation
                    sqlCode = Regex.Replace(sqlCode, Regex.Escape(variable.Key) + @"\b", m => "/* " + variable.Key + " = */ " + variable.Value);
                }

                // Remove unused blocks - Set variables
                string[] newArrSqlCode = sqlCode.Split(codeSplitter);

                sqlCode = string.Empty;

                foreach (var code in newArrSqlCode)
                {
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        Match m1 = Regex.Match(code, pattern1, RegexOptions.Multiline | RegexOptions.IgnoreCase);
                        if (m1.Success)
                        {
                            string varName = string.Empty;

                            if (m1.Groups[1].Value == "$")
                            {
                                varName = m1.Groups[1].Value + m1.Groups[2].Value;
                            }
                            else
                            {
                                varName = "$" + m1.Groups[2].Value;
                            }

                            if (_usedOrvalidVariables.Contains(varName))
                            {
                                sqlCode += code + ";" + System.Environment.NewLine;
                            }
                            else
                            {
                                // Only the SET match is removed; other text in the chunk is kept,
                                // and a chunk left empty is dropped.
                                string newCode = Regex.Replace(code, pattern1, "", RegexOptions.Multiline | RegexOptions.IgnoreCase).Trim();

                                if (!string.IsNullOrWhiteSpace(newCode))
                                {
                                    sqlCode += newCode + ";" + System.Environment.NewLine;
                                }
                            }
                        }
                        else
                        {
                            sqlCode += code + ";";
                        }
                    }
                }
            }

            return sqlCode.Trim();
        }
    }
}
