/*
 * These tests run the extraction tool as a child process. Run launches the tool's built assembly
 * through dotnet and returns its exit code, stdout and stderr. Input writes SQL files under a
 * per-instance temporary root, which Dispose deletes. The tests check the extracted files, laid
 * out as type/schema/name.sql, along with the pipe-separated report, console messages, pretty
 * printing and help/version output. Argument errors are checked by invoking the entry point
 * in-process instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ToolsResearch.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty temporary
        /// root.
        /// </summary>
        string root = Directory.CreateTempSubdirectory("extraction").FullName;

        /// <summary>
        /// The recursive delete removes both the "in" and "out" trees written under the root.
        /// </summary>
        public void Dispose() => Directory.Delete(root, true);

        static (int exitCode, string output, string error) Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // dotnet runs the dll that holds ArrangeSourceCode, so the tests exercise the tool's
            // real command line.
            start.ArgumentList.Add(typeof(ArrangeSourceCode).Assembly.Location);
            foreach (var arg in args) start.ArgumentList.Add(arg);

            using var process = Process.Start(start);
            // Stderr is read asynchronously while stdout is read synchronously, so neither pipe
            // fills up and blocks the child.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            // Both streams reach end of file before this call, and waiting here makes ExitCode
            // available.
            process.WaitForExit();

            return (process.ExitCode, output, error.Result);
        }

        /// <summary>
        /// Names may contain subfolders, such as sub/objects.sql, so the parent directory is
        /// created first.
        /// </summary>
        string Input(string name, string sql)
        {
            var path = Path.Combine(root, "in", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sql);
            return path;
        }

        [Fact]
        public void ExtractsEachObjectToItsOwnFileAndReportsEachInputFile()
        {
            // Eight objects are expected: Customers, Top Customers, P1, P2, P3, AddOne, NoSchema
            // and the table created inside the sp_executesql string. The trailing SELECT is
            // reported as not processed.
            var good = Input(Path.Combine("sub", "objects.sql"), @"CREATE TABLE dbo.Customers (Id INT NOT NULL, [Name] NVARCHAR(100));
GO
CREATE VIEW [Sales].[Top Customers] AS SELECT Id FROM dbo.Customers;
GO
CREATE PROCEDURE dbo.P1 AS /* a /* b */ c */ SELECT 1;
GO
ALTER PROCEDURE dbo.P2 AS SELECT 2;
GO
ALTER PROC dbo.P3 AS SELECT 3;
GO
CREATE FUNCTION dbo.AddOne(@x INT) RETURNS INT AS BEGIN RETURN @x + 1; END
GO
CREATE TABLE NoSchema (Id INT);
GO
IF 1 = 1
BEGIN
    EXEC sys.sp_executesql N'CREATE TABLE dbo.Dynamic (Id INT)';
END
GO
SELECT 1;
");
            // This file fails to parse at the brace. "CREATE TABLE " is 13 characters long, so the
            // error is reported at column 14.
            var bad = Input("bad.sql", "CREATE TABLE {");
            var output = Path.Combine(root, "out");

            var run = Run("-i", Path.Combine(root, "in"), "-o", output);

            Assert.Equal(0, run.exitCode);
            string Extracted(string path) => File.ReadAllText(Path.Combine(output, path));
            // Output folders and file names are lower-cased. In the view case, the brackets and
            // the space are dropped, so [Top Customers] becomes topcustomers.
            Assert.Equal("CREATE TABLE dbo.Customers (Id INT NOT NULL, [Name] NVARCHAR(100));", Extracted("table/dbo/customers.sql"));
            Assert.StartsWith("CREATE VIEW [Sales].[Top Customers]", Extracted("view/sales/topcustomers.sql"));
            // The nested block comment is rewritten so the outer delimiters gain a star and the
            // inner ones become "**".
            Assert.Equal("CREATE PROCEDURE dbo.P1 AS /*** a ** b ** c ***/ SELECT 1;", Extracted("procedure/dbo/p1.sql"));
            Assert.StartsWith("CREATE PROCEDURE", Extracted("procedure/dbo/p2.sql"));
            // The ALTER statements for P2 and P3 are written out as CREATE PROCEDURE.
            Assert.DoesNotContain("ALTER", Extracted("procedure/dbo/p2.sql"));
            Assert.StartsWith("CREATE PROCEDURE", Extracted("procedure/dbo/p3.sql"));
            Assert.DoesNotContain("ALTER", Extracted("procedure/dbo/p3.sql"));
            Assert.Equal("CREATE FUNCTION dbo.AddOne(@x INT) RETURNS INT AS BEGIN RETURN @x + 1; END", Extracted("function/dbo/addone.sql"));
            // A table without a schema is placed under an "unknown" folder.
            Assert.Equal("CREATE TABLE NoSchema (Id INT);", Extracted("table/unknown/noschema.sql"));
            Assert.Equal("CREATE TABLE dbo.Dynamic (Id INT)", Extracted("table/dbo/dynamic.sql"));
            Assert.Contains("Not Processed: Microsoft.SqlServer.TransactSql.ScriptDom.SelectStatement", run.output);
            Assert.Contains("at Line: 1 Column: 14", run.error);

            var report = File.ReadAllLines(Path.Combine(output, "arrange_report.csv"));
            // The report holds a header plus one row per input file: bad.sql and sub/objects.sql.
            Assert.Equal(3, report.Length);
            Assert.Equal("FILENAME|ERRORS|EXTRACTED|FILES", report[0]);
            Assert.Contains($"{bad}|1|0|", report);
            // The last column lists the written paths, including the table taken from dynamic SQL.
            Assert.Contains(report, row => row.StartsWith($"{good}|0|8|") && row.Contains(Path.Combine(output, "table", "dbo", "dynamic.sql")));
        }

        [Fact]
        public void PrettyPrintsTablesAndFunctions()
        {
            Input("objects.sql", @"CREATE TABLE dbo.Customers (Id INT NOT NULL, [Name] NVARCHAR(100));
GO
CREATE FUNCTION dbo.AddOne(@x INT) RETURNS INT AS BEGIN RETURN @x + 1; END
");
            var output = Path.Combine(root, "out");

            Run("-i", Path.Combine(root, "in"), "-o", output, "--pretty", "yes");

            // With --pretty yes, the column list starts on a new line with four-space indentation.
            Assert.StartsWith("CREATE TABLE dbo.Customers (\n    Id ", File.ReadAllText(Path.Combine(output, "table/dbo/customers.sql")));
            Assert.StartsWith("CREATE FUNCTION dbo.AddOne\n", File.ReadAllText(Path.Combine(output, "function/dbo/addone.sql")));
        }

        [Theory]
        [InlineData(1001, "-o", "out")]
        [InlineData(1002, "-i", "missing", "-o", "out")]
        [InlineData(1003, "-i", ".")]
        public void ArgumentErrorsGiveTheirResult(int expected, params string[] args)
        {
            // The entry point returns an int. Here 1001 is expected when -i is missing, 1002 when
            // the input directory does not exist, and 1003 when -o is missing.
            Assert.Equal(expected, typeof(ArrangeSourceCode).Assembly.EntryPoint.Invoke(null, new object[] { args }));
        }

        [Fact]
        public void HelpAndVersionArePrinted()
        {
            var run = Run("--version");

            Assert.Equal(0, run.exitCode);
            // The output is split on '\n' and each line is matched by prefix, so a trailing
            // carriage return does not matter.
            Assert.Contains(run.output.Split('\n'), line => line.StartsWith("Version "));
            Assert.Contains("-i|--inputDir", Run("--help").output);
        }
    }
}
