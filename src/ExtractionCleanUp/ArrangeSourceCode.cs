/*
 * Splits every .sql file under an input directory into one file per database object, filed in
 * folders by object kind and schema, and records what each input produced. Go parses each file,
 * flattens each batch through Expand, and hands each recognised CREATE or ALTER statement to
 * writeCode, optionally regenerating its text first. CurrentArrangedFile links these steps: Go
 * sets it before any write for a file, and writeCode appends each path it writes to that entry.
 * DoReport prints one line per entry in arrangedElements, so it is meant to run after Go.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;

using System;
using System.Collections.Generic;

using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Xml.XPath;

namespace ToolsResearch
{
    public class ArrangeSourceCode
    {

        /// <summary>
        /// Per-input-file record holding the parse errors found and the output paths written from
        /// that file, used to build one report line.
        /// </summary>
        public class ArrangedElementInfo
        {
            public List<ParseError> Errors { get; set; }

            public List<string> TargetFiles { get; set; } = new List<string>();

            public List<string> ExtractElements = new List<string>();

            public ArrangedElementInfo(string filename)
            {
                FileName = filename;
                Errors = new List<ParseError>();
            }

            public string FileName { get; private set; }
            public int ErrorCount { get => Errors.Count; }

            public void AddError(ParseError parseError)
            {
                Errors.Add(parseError);
            }

            public static void ReportHeader(StreamWriter streamWriter)
            {
                streamWriter.WriteLine("FILENAME|ERRORS|EXTRACTED|FILES");

            }
            public void Report(StreamWriter streamWriter)
            {
                // Input path, error count and file count are pipe-separated, and the written paths
                // are comma-joined in the last column, e.g. in.sql|0|2|out1.sql,out2.sql.
                streamWriter.WriteLine($"{FileName}|{ErrorCount}|{TargetFiles.Count}|{string.Join(',',TargetFiles)}");
            }
        }

        /// <summary>
        /// Entry for the file Go is currently processing; writeCode adds to it, so it must be set
        /// before any write happens.
        /// </summary>
        ArrangedElementInfo CurrentArrangedFile { get; set; }


        string inputDirBase;
        string targetDir;
        /// <summary>
        /// One entry per .sql file found, in visiting order, including files that failed to parse
        /// or yielded nothing.
        /// </summary>
        public List<ArrangedElementInfo> arrangedElements = new List<ArrangedElementInfo>();

        public ArrangeSourceCode(string inputDirBase, string targetDir)
        {
            this.inputDirBase = inputDirBase;

            this.targetDir = targetDir;
        }


        /// <summary>
        /// Returns the schema part of the name rewritten by ToSnowSqlString, or the folder name
        /// unknown when the name has no schema part, as in CREATE TABLE T.
        /// </summary>
        public string GetSchema(SchemaObjectName schemaObject)
        {
            if (schemaObject.SchemaIdentifier == null) return "unknown";
            return schemaObject.SchemaIdentifier.ToSnowSqlString();
        }


        /// <summary>
        /// Searches the input directory recursively; when prettier is true, CREATE FUNCTION, TABLE,
        /// VIEW and PROCEDURE text is re-parsed and regenerated by the 150-level script generator,
        /// while the ALTER PROCEDURE and other function-body paths write token text as is.
        /// </summary>
        public void Go(bool prettier)
        {
            if (Directory.Exists(inputDirBase))
            {
                foreach (var filename in Directory.GetFiles(inputDirBase, "*.sql", SearchOption.AllDirectories))
                {
                    // The entry is registered before parsing so that files with errors or no
                    // script still appear in the report.
                    arrangedElements.Add(CurrentArrangedFile = new ArrangedElementInfo(filename));
                    Console.WriteLine("Processing file " + filename);
                    var parsedFile = Utils.ParseSql(File.ReadAllText(filename));
                    var sqlGenerator = new Sql150ScriptGenerator();
                    // Errors are logged and recorded but do not stop processing; whatever script
                    // the parser recovered is still split.
                    if (parsedFile.errors != null && parsedFile.errors.Count > 0)
                    {
                        Console.Error.WriteLine("There were parsing errors");
                        Console.Error.WriteLine("=========================");


                        foreach (var error in parsedFile.errors)
                        {
                            CurrentArrangedFile.AddError(error);
                            Console.Error.WriteLine($"{error.Message} at Line: {error.Line} Column: {error.Column}");
                        }

                    }

                    // With no script there is nothing to split; the file keeps its report entry
                    // with zero extracted files.
                    if (parsedFile.script == null)
                    {
                        Console.Error.WriteLine("No SQL could be identified possibly due to parsing errors");
                        continue;
                    }

                    foreach (var batch in parsedFile.script.Batches)
                    {
                        // Expand unwraps BEGIN/END and IF blocks and pulls statements out of
                        // sp_executesql strings, so objects nested in them are also found.
                        var expandedList = new List<TSqlStatement>();

                        foreach (var sts in batch.Statements) Expand(sts, expandedList);

                        foreach (var statement in expandedList)
                        {
                            if (statement is AlterProcedureStatement alterProcedure)
                            {
                                var schema = GetSchema(alterProcedure.ProcedureReference.Name);
                                var fileName = alterProcedure.ProcedureReference.Name.BaseIdentifier.ToSnowSqlString();

                                var tokens = alterProcedure.ScriptTokenStream.ToList();

                                // Finds the first PROC or PROCEDURE keyword before the last token
                                // so the text can restart right after it; e.g. ALTER PROC dbo.P AS
                                // ... becomes CREATE PROCEDURE followed by " dbo.P AS ...". With
                                // no such keyword idx stays at the first token.
                                var idx = alterProcedure.FirstTokenIndex;

                                for (int i = alterProcedure.FirstTokenIndex; i < alterProcedure.LastTokenIndex; i++)
                                {
                                    if (tokens[i].TokenType == TSqlTokenType.Procedure || tokens[i].TokenType == TSqlTokenType.Proc)
                                    {
                                        idx = i + 1;
                                        break;
                                    }
                                }

                                // idx is an absolute index into the whole script token stream,
                                // which is what ToSqlString expects for its start token.
                                var sql = $"CREATE PROCEDURE {alterProcedure.ToSqlString(idx, true)}";

                                writeCode(schema, "procedure", fileName, sql);

                            }
                            else if (statement is CreateFunctionStatement createFunction)
                            {
                                var schema = GetSchema(createFunction.Name);
                                var fileName = createFunction.Name.BaseIdentifier.ToSnowSqlString();


                                // Passing true routes nested block comments through FixComment
                                // before the text is written or re-parsed.
                                var sql = createFunction.ToSqlString(null, true);

                                if (prettier)
                                {
                                    // Re-parsing gives the generator a script of just this object;
                                    // the outer batch loop keeps enumerating the batches it
                                    // started with even though parsedFile is reassigned.
                                    parsedFile = Utils.ParseSql(sql);
                                    sqlGenerator.GenerateScript(parsedFile.script, out sql);
                                }

                                writeCode(schema, "function", fileName, sql);

                            }
                            else if (statement is FunctionStatementBody functionBody)
                            {
                                // Reached by function statements other than CREATE FUNCTION, such
                                // as ALTER FUNCTION, because CreateFunctionStatement also derives
                                // from FunctionStatementBody and is tested first.
                                var schema = GetSchema(functionBody.Name);
                                var fileName = functionBody.Name.BaseIdentifier.ToSnowSqlString();


                                var sql = functionBody.ToSqlString(null, true);

                                writeCode(schema, "function", fileName, sql);



                            }
                            else if (statement is CreateTableStatement createTable)
                            {
                                var schema = GetSchema(createTable.SchemaObjectName);
                                var fileName = createTable.SchemaObjectName.BaseIdentifier.ToSnowSqlString();

                                var sql = statement.ToSqlString(null, true);

                                if (prettier)
                                {
                                    parsedFile = Utils.ParseSql(sql);
                                    sqlGenerator.GenerateScript(parsedFile.script, out sql);
                                }

                                writeCode(schema, "table", fileName, sql);

                            }
                            else if (statement is CreateViewStatement createView)
                            {
                                var schema = GetSchema(createView.SchemaObjectName);
                                // View file names also lose any double quotes left by the
                                // identifier rewrite.
                                var fileName = createView.SchemaObjectName.BaseIdentifier.ToSnowSqlString().Replace("\"", "");

                                var sql = statement.ToSqlString(null, true);

                                if (prettier)
                                {
                                    parsedFile = Utils.ParseSql(sql);
                                    sqlGenerator.GenerateScript(parsedFile.script, out sql);
                                }

                                writeCode(schema, "view", fileName, sql);

                            }
                            else if (statement is CreateProcedureStatement createProcedure)
                            {
                                var schema = GetSchema(createProcedure.ProcedureReference.Name);
                                var fileName = createProcedure.ProcedureReference.Name.BaseIdentifier.ToSnowSqlString();

                                string sql = createProcedure.ToSqlString(null, true);


                                if (prettier)
                                {
                                    parsedFile = Utils.ParseSql(sql);
                                    sqlGenerator.GenerateScript(parsedFile.script, out sql);
                                }


                                writeCode(schema, "procedure", fileName, sql);
                            }
                            else
                            {
                                // Any other statement kind at this level is only logged and
                                // produces no file.
                                Console.WriteLine("Not Processed: " + statement.GetType().FullName);
                            }
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("Input Directory doesn't exist");
            }
        }

        /// <summary>
        /// Writes the header and then one line per input file; the caller owns and disposes the
        /// writer.
        /// </summary>
        internal void DoReport(StreamWriter targetReport)
        {
            ArrangedElementInfo.ReportHeader(targetReport);

            foreach (var element in arrangedElements)
            {
                element.Report(targetReport);
            }
        }

        private static void Expand(TSqlStatement statement, List<TSqlStatement> list)
        {
            switch (statement)
            {
                case ExecuteStatement executeStatement:
                    // Only EXEC of sys.sp_executesql or dbo.sp_executesql with exactly one string
                    // literal argument is unpacked; every other EXEC is left out of list entirely.
                    if (executeStatement.ExecuteSpecification.ExecutableEntity is ExecutableProcedureReference proc)
                    {
                        // Compares the raw token text lowercased, so the name must be written
                        // exactly as sys.sp_executesql or dbo.sp_executesql apart from case.
                        if (proc.ProcedureReference.ToSqlString().ToLower() == "sys.sp_executesql" ||
                            proc.ProcedureReference.ToSqlString().ToLower() == "dbo.sp_executesql")
                        {
                            if (proc.Parameters.Count == 1)
                            {
                                if (proc.Parameters.First().ParameterValue is StringLiteral stringLiteral)
                                {
                                    // Value is the literal content without quotes, e.g. N'CREATE
                                    // VIEW V AS SELECT 1' gives CREATE VIEW V AS SELECT 1.
                                    String SqlTxtToExtract = stringLiteral.Value;

                                    try
                                    {
                                        // The inner statements are added as parsed, not expanded
                                        // again; when parsing yields no script, reading Batches
                                        // throws and the catch logs it instead.
                                        var parsedStatements = Utils.ParseSql(SqlTxtToExtract).script.Batches.SelectMany(x => x.Statements);

                                        list.AddRange(parsedStatements);
                                    }
                                    catch
                                    {
                                        Console.WriteLine("Error Parsing");
                                    }

                                }
                            }
                        }
                    }
                    break;

                case BeginEndBlockStatement beginEndBlock:
                    foreach (var mstatement in beginEndBlock.StatementList.Statements)
                    {
                        Expand(mstatement, list);
                    }
                    break;

                case IfStatement ifstatement:
                    // Both branches are expanded, so objects defined in either branch are
                    // extracted.
                    if (ifstatement.ThenStatement != null)
                        Expand(ifstatement.ThenStatement, list);
                    if (ifstatement.ElseStatement != null)
                    {
                        Expand(ifstatement.ElseStatement, list);
                    }
                    break;

                // Any other statement is kept whole, which is how top-level CREATE and ALTER
                // statements reach Go.
                default:
                    {
                        list.Add(statement);
                    }
                    break;
            }
        }


        /// <summary>
        /// Writes sql to targetDir/obj/schema/name.sql with schema and name lowercased, e.g. schema
        /// Sales and table Orders give table/sales/orders.sql; missing directories are created
        /// first.
        /// </summary>
        private void writeCode(string schema, string obj, string name, string sql)
        {
            var targetDirSchema = Path.Combine(targetDir, obj, schema.ToLower());

            Directory.CreateDirectory(targetDirSchema);

            var outFileName = Path.Combine(targetDirSchema, name.ToLower() + ".sql");

            // An existing file is replaced, so a later object with the same kind, schema and name,
            // ignoring case, overwrites an earlier one even from another input file; both writes
            // stay listed in the report.
            if (File.Exists(outFileName))
            {
                File.Delete(outFileName);
            }

            var writer = new StreamWriter(outFileName);

            writer.Write(sql);

            writer.Close();

            // Relies on CurrentArrangedFile having been set by Go; every written path is recorded
            // for the report.
            CurrentArrangedFile.TargetFiles.Add(outFileName);
        }

    }
}
