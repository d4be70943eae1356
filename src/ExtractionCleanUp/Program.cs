/*
 * Command-line entry point that checks the input and output directory options, turns --pretty into
 * a flag, runs ArrangeSourceCode over the input tree and writes its report as arrange_report.csv
 * in the output directory. Invalid options print help and return distinct exit codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.ComponentModel.Design;

namespace ToolsResearch
{
    class Program
    {
        /// <summary>
        /// Schemas Founds
        /// </summary>
        HashSet<string> schemas = new HashSet<string>();
        /// <summary>
        /// Current Database to be created
        /// </summary>
        public string CurrentDatabase { get; set; }

        Dictionary<string, string> localVariables = new Dictionary<string, string>();

        /// <summary>
        /// Returns the value of the OnExecute delegate; because throwOnUnexpectedArg is true, an
        /// unknown argument raises an exception instead of being ignored.
        /// </summary>
        static int Main(string[] args)
        {
            var app = new CommandLineApplication(throwOnUnexpectedArg: true);
            app.Name = "SQLServer DDLS CleanUp Tool";
            app.Description = "Tool to clean up SQL Server workloads";
            app.HelpOption("-?|-h|--help");
            app.VersionOption("-v|--version", () => string.Format("Version {0}", System.Reflection.Assembly
                                                                                .GetEntryAssembly()
                                                                                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                                                                                .InformationalVersion));
            var inputDir = app.Option("-i|--inputDir", "Input Directory", CommandOptionType.SingleValue);
            var outDir = app.Option("-o|--outDir", "Output Directory", CommandOptionType.SingleValue);
            // Takes a value: anything starting with y or equal to true, ignoring case, turns
            // pretty printing on, e.g. Yes or TRUE; 1 or no leave it off.
            var prettier = app.Option("--pretty", "Apply pretty printing", CommandOptionType.SingleValue);

            app.OnExecute(() =>
            {
                // Exit codes are 1001 when no input option is given, 1002 when the input directory
                // is not found and 1003 when no output option is given; an absent output directory
                // is created instead of failing.
                if (!inputDir.HasValue())
                {
                    Console.WriteLine("ERROR: Input Directory argument is missing");
                    app.ShowHelp();
                    return 1001;
                }

                if (inputDir.HasValue() && (!Directory.Exists(inputDir.Value())))
                {
                    Console.WriteLine("ERROR: Input Directory " + inputDir.Value() + " not found!");
                    app.ShowHelp();
                    return 1002;
                }

                if ((!outDir.HasValue()))
                {
                    Console.WriteLine("ERROR: Output Directory option is necessary");
                    app.ShowHelp();
                    return 1003;
                }

                if (outDir.HasValue() && (!Directory.Exists(outDir.Value())))
                {
                    Directory.CreateDirectory(outDir.Value());
                }

                bool optionPrettier = false;

                if (prettier.HasValue())
                {
                    if (prettier.Value().ToLower().StartsWith("y") || prettier.Value().ToLower() == "true")
                    {
                        optionPrettier = true;
                    }
                }

                string inputPath = inputDir.Value();
                string outputPath = outDir.Value();

                ArrangeSourceCode arrange = new ArrangeSourceCode(inputPath, outputPath);

                arrange.Go(optionPrettier);

                // File.Create truncates any earlier report; the using declaration disposes the
                // writer when the delegate returns, which flushes what DoReport wrote.
                using var w = new StreamWriter(File.Create(Path.Combine(outputPath, "arrange_report.csv")));

                arrange.DoReport(w);

                return 0;
            });



            return app.Execute(args);
        }

    }
}
