/*
 * Tests drive the program's private Main through reflection, catching its console output, and
 * check the exit code, the printed text and the variable's value at the Process level after each
 * action. Run swaps Console.Out for a writer and restores it afterwards. Change builds on Run: it
 * sets an initial value, runs one action, requires exit code 0 and reads the result. All tests
 * share the one process environment, so every change is undone before the next test reads it.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace SetPathEnvVar.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// BadArgumentsShowUsage and ErrorsGiveMinusOne expect this variable to be unset, which
        /// holds only because Change clears it after each use.
        /// </summary>
        private const string Name = "SETPATHENVVAR_TEST";
        private const string Usage = "Use: [app] [env var name]";

        // Runs the program as a user does, through its private Main, and returns its exit code and output.
        private static (int Code, string Output) Run(params string[] args)
        {
            var main = Assembly.Load("SetPathEnvVar").GetType("SetPathEnvVar.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The array is wrapped in an object array so that it reaches Main as its single
                // string[] argument.
                return ((int)main.Invoke(null, new object[] { args }), output.ToString());
            }
            finally
            {
                // The saved writer is restored even when Main throws, so later tests and the
                // runner still print to the real console.
                Console.SetOut(console);
            }
        }

        // Sets the variable to its initial value, runs one change on the Process level, which must exit with 0,
        // and returns the variable's new value and the output.
        private static (string Value, string Output) Change(string name, string action, string initial, string value)
        {
            Environment.SetEnvironmentVariable(name, initial);
            try
            {
                var (code, output) = Run(name, action, "Process", value);
                Assert.Equal(0, code);
                return (Environment.GetEnvironmentVariable(name), output);
            }
            finally
            {
                // This runs even when the exit code assertion fails, so one test's value never
                // reaches another test's null check.
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        /// <summary>
        /// Each row has a missing value, an unknown action, or a blank name or value, and each must
        /// return -1 and print usage.
        /// </summary>
        [Theory]
        [InlineData(Name, "add", "Process")]
        [InlineData(Name, "rename", "Process", "x")]
        [InlineData("  ", "add", "Process", "x")]
        [InlineData(Name, "add", "Process", "  ")]
        public void BadArgumentsShowUsage(params string[] args)
        {
            var (code, output) = Run(args);
            Assert.Equal(-1, code);
            Assert.Contains(Usage, output);
            Assert.Null(Environment.GetEnvironmentVariable(Name));
        }

        /// <summary>
        /// A lower-case "process" target and a name that contains '=' are both errors.
        /// </summary>
        [Theory]
        [InlineData("process", Name)]
        [InlineData("Process", "SETPATHENVVAR=TEST")]
        public void ErrorsGiveMinusOne(string target, string name)
        {
            Assert.Equal(-1, Run(name, "add", target, "x").Code);
            Assert.Null(Environment.GetEnvironmentVariable(Name));
        }

        [Theory]
        [InlineData(null, "new")]
        [InlineData("old", "new")]
        public void AddSetsOrReplaces(string initial, string value)
        {
            Assert.Equal(value, Change(Name, "add", initial, value).Value);
        }

        /// <summary>
        /// For Path, a value is added after a ';' unless it is already a whole entry, so C:\b2 does
        /// not stop C:\b from being added. For other names the value is joined on directly.
        /// </summary>
        [Theory]
        [InlineData(Name, "a", "b", "ab")]
        [InlineData(Name, null, "b", "b")]
        [InlineData("Path", @"C:\a", @"C:\b", @"C:\a;C:\b")]
        [InlineData("Path", @"C:\a", @";C:\b", @"C:\a;C:\b")]
        [InlineData("Path", @"C:\a;C:\b", @"C:\b", @"C:\a;C:\b")]
        [InlineData("Path", @"C:\b2", @"C:\b", @"C:\b2;C:\b")]
        public void Append(string name, string initial, string value, string expected)
        {
            Assert.Equal(expected, Change(name, "append", initial, value).Value);
        }

        /// <summary>
        /// Removing C:\b from "C:\a;C:\b" keeps the separator, which gives "C:\a;".
        /// </summary>
        [Theory]
        [InlineData(@"C:\a;C:\b", @"C:\b", @"C:\a;")]
        [InlineData(@"C:\a", @"C:\b", @"C:\a")]
        [InlineData(null, @"C:\b", null)]
        public void RemoveTakesOutFirstOccurrence(string initial, string value, string expected)
        {
            Assert.Equal(expected, Change(Name, "remove", initial, value).Value);
        }

        [Theory]
        [InlineData("a")]
        [InlineData(null)]
        public void Delete(string initial)
        {
            Assert.Null(Change(Name, "delete", initial, "x").Value);
        }

        /// <summary>
        /// For Path, add turns into append and delete into remove, and the program prints that
        /// change.
        /// </summary>
        [Theory]
        [InlineData("add", @"C:\a", @"C:\b", @"C:\a;C:\b", "append")]
        [InlineData("delete", @"C:\b2;C:\b", @"C:\b", @"C:\b2", "remove")]
        public void PathWithValueOnlyChangesTheGivenValue(string action, string initial, string value, string expected, string newAction)
        {
            var (result, output) = Change("Path", action, initial, value);
            Assert.Equal(expected, result);
            Assert.Contains("Changing action to " + newAction + Environment.NewLine, output);
        }
    }
}
