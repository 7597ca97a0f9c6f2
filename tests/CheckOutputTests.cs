/*
 * End-to-end tests that start the built plugin as a child process with key=value arguments, then
 * check its printed text and exit code. Each test goes through Run and no state is shared between
 * tests. The expected exit codes are 0 for no match and 2 for matches. Usage, information
 * arguments, a missing file, a timeout and a bad value all give 3. The tests call /bin/sh and
 * /bin/echo, so they need a Unix-like host.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace check_output.Tests
{
	public class CheckOutputTests
	{
		private static (string Output, int ExitCode) Run(params string[] args)
		{
			//Starts the built plugin the way Nagios does and returns its standard output and exit code
			ProcessStartInfo startInfo = new ProcessStartInfo("dotnet");
			// The plugin DLL must sit next to the test assembly. ArgumentList passes each argument
			// as one item, so values containing spaces reach the plugin unsplit.
			startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "check_output.dll"));
			foreach (string arg in args)
			{
				startInfo.ArgumentList.Add(arg);
			}
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			using (Process process = Process.Start(startInfo))
			{
				// Reading all output before WaitForExit keeps the child from blocking on a full
				// output pipe.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (output, process.ExitCode);
			}
		}

		[Fact]
		public void CheckReportsEachMatchingLine()
		{
			// The shell prints four lines and exp is split on semicolons. Only the two lines
			// containing error or fail are reported, joined by " - " in their output order.
			var (output, exitCode) = Run("path=/bin/sh", "args=-c \"echo line one; echo an error here; echo fail too; echo ok\"", "exp=error;fail");
			Assert.Equal("CRITICAL: Match:an error here - Match:fail too", output.Trim());
			Assert.Equal(2, exitCode);
		}

		[Fact]
		public void CheckWithoutMatchesIsOk()
		{
			var (output, exitCode) = Run("path=/bin/echo", "args=all good", "exp=error;fail");
			Assert.Equal("OK: No matches found", output.Trim());
			Assert.Equal(0, exitCode);
		}

		[Fact]
		public void ValueKeepsTextAfterItsSecondEquals()
		{
			// Only the first equals sign separates key from value, so args keeps --level=3 and exp
			// becomes level=3.
			var (output, exitCode) = Run("path=/bin/echo", "args=--level=3 error", "exp=level=3");
			Assert.Equal("CRITICAL: Match:--level=3 error", output.Trim());
			Assert.Equal(2, exitCode);
		}

		[Theory]
		[InlineData("path=/bin/echo")]
		[InlineData("exp=error")]
		public void MissingPathOrExpPrintsUsage(string arg)
		{
			// Passing only one of path and exp is not enough to run a check.
			var (output, exitCode) = Run(arg);
			Assert.Contains("check_output path=<Path to customer.exe>", output);
			Assert.Equal(3, exitCode);
		}

		[Fact]
		public void MissingFileIsUnknown()
		{
			var (output, exitCode) = Run("path=/no/such/program", "exp=error");
			Assert.Equal("UNKNOWN: File not found (/no/such/program)", output.Trim());
			Assert.Equal(3, exitCode);
		}

		[Fact]
		public void RunningProgramTimesOut()
		{
			string marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			// The two-second sleep outlasts timeout=1, so the plugin stops waiting after one
			// second.
			var (output, exitCode) = Run("path=/bin/sh", "args=-c \"sleep 2; touch " + marker + "\"", "exp=error", "timeout=1");
			Assert.Equal("UNKNOWN: Plugin terminated. Timeout achieve (1 sec)", output.Trim());
			Assert.Equal(3, exitCode);
			//The program is killed at the timeout, so it never writes its marker
			System.Threading.Thread.Sleep(2000);
			Assert.False(File.Exists(marker));
		}

		[Theory]
		[InlineData("help", "check_output plugin for Nagios")]
		[InlineData("version", "check_output - Revision: 1.1")]
		[InlineData("usage", "check_output path=<Path to customer.exe>")]
		public void InformationArgumentsPrintTheirText(string arg, string text)
		{
			var (output, exitCode) = Run(arg);
			Assert.Contains(text, output);
			Assert.Equal(3, exitCode);
		}

		[Fact]
		public void DebugPrintsDetailsBeforeTheResult()
		{
			var (output, exitCode) = Run("path=/bin/echo", "args=an error", "exp=error;fail", "debug");
			Assert.Contains("Path: /bin/echo", output);
			Assert.Contains("Exp: error;fail", output);
			// In debug mode, exp is shown as a pattern with each term in parentheses and joined by
			// |, printed before the result line.
			Assert.True(output.IndexOf("(error)|(fail)") < output.IndexOf("CRITICAL: Match:an error"));
			Assert.Equal(2, exitCode);
		}

		[Fact]
		public void BadValueIsInternalError()
		{
			// A non-numeric timeout fails conversion and is reported as an internal error, not a
			// check result.
			var (output, exitCode) = Run("path=/bin/echo", "exp=error", "timeout=abc");
			Assert.Contains("Internal Error", output);
			Assert.Contains("ERROR: Conversion from string \"abc\"", output);
			Assert.Equal(3, exitCode);
		}
	}
}
