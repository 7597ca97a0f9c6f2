using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.CompilerServices;

namespace check_output
{
	internal static class check_output
	{
		private const string AUTHOR = "SydeLin GmbH";
		private const string EMAIL = "info@vendor.example";
		private const string PROGRAMNAME = "check_output";
		private const string VERSION = "Revision: 1.1";
		private const int OK = 0;
		private const int WARNING = 1;
		private const int CRITICAL = 2;
		private const int UNKNOWN = 3;
		private static int _returnCode = OK;
		//Stores the return code of the plugin
		private static string path = "notSet";
		//Will store the path to the customer.exe
		private static string cmdArgs = "";
		//Will store the arguments for customer.exe
		private static string[] exps;
		//Stores the seach strings for error messages (Regular Expression)
		private static bool debug = false;
		//Set to true if program should print debuging 
		private static int timeout = 15;
		//Time in seconds before the plugin times out
		private static System.Timers.Timer _timer;
		private static Process process;
		//Will store the started customer exe, so a timeout can end it

		static check_output()
		{
			timer = new System.Timers.Timer();
		}
	
		private static int ReturnCode {
			get { return _returnCode; }
			set {
				//A plugin can return many return codes and return only the highest one
				if (value > _returnCode) {
					_returnCode = value;
				}
			}
		}

		private static System.Timers.Timer timer {
			get { return _timer; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			set {
				if (_timer != null) {
					_timer.Elapsed -= pluginTimedout;
				}
				_timer = value;
				if (_timer != null) {
					_timer.Elapsed += pluginTimedout;
				}
			}
		}
		
		[STAThread]
		public static void Main(string[] args)
		{
			string[] lineArray;
			bool match;
			string rMessage;
			string outPut;
			string pExp;

			try
			{
                foreach (string arg in args)
                {
                    // Matching is by prefix after lower-casing, so "PATH=" works too, and an
                    // argument such as "helpme" triggers help.
                    if (arg.ToLower().StartsWith("path="))
                    {
                        // Split('=', 2)[1] keeps all of the text after the first '=', so a
                        // value may itself hold '='.
                        path = arg.Split('=', 2)[1];
                    }
                    if (arg.ToLower().StartsWith("args="))
                    {
                        cmdArgs = arg.Split('=', 2)[1];
                    }
                    if (arg.ToLower().StartsWith("exp="))
                    {
                        // The value is split on ';' so each part becomes one alternative of the
                        // combined pattern; "exp=error;fail" gives "(error)|(fail)".
                        exps = arg.Split('=', 2)[1].Split(';');
                    }
                    if (arg.ToLower().StartsWith("debug"))
                    {
                        debug = true;
                    }
                    if (arg.ToLower().StartsWith("version"))
                    {
                        // PrintVersion, PrintUsage and PrintHelp all end in ExitToNagios, so the
                        // process exits here with UNKNOWN and later arguments are never read.
                        PrintVersion();
                    }
                    if (arg.ToLower().StartsWith("usage"))
                    {
                        PrintUsage();
                    }
                    if (arg.ToLower().StartsWith("help"))
                    {
                        PrintHelp();
                    }
                    if (arg.ToLower().StartsWith("timeout="))
                    {
                        timeout = Conversions.ToInteger(arg.Split('=', 2)[1]);
                    }
                }

				// The non-short-circuit '|' evaluates both sides, which does no harm here because
				// neither side has side effects.
				if (path.Equals("notSet") | exps == null)
                {
                    //If path or exp not set, default cannot work. Print Usage and quit now.
                    PrintUsage();
                    ExitToNagios(UNKNOWN, "Arguments not set correctly or missing. Please use ARG=VALUE");
                }
                if (debug)
                {
                    Console.WriteLine("Path: " + path);
                    Console.WriteLine("Args: " + cmdArgs);
                    Console.WriteLine("Exp: " + string.Join(";", exps));
                    Console.WriteLine("Timeout: " + timeout);
                }
                //Init timer
                //The whole plugin is allowed to run only 15 seconds unless parameter timeout= is set
                timer.Interval = checked(timeout * 1000);
                // The timer is started before the child is launched, so the time budget covers
                // starting the program and reading its output. The Elapsed handler runs on a
                // thread-pool thread and calls Environment.Exit while ReadToEnd may still be
                // blocking.
                timer.Enabled = true;

                //Get Output from customer exe
				outPut = callExe(path, cmdArgs);

				if (debug)
				{
					Console.Write("\r\n" + outPut + "\r\n");
					//Write output from .exe to console
				}

				// Splitting on '\n' gives one line per element for "\n" and "\r\n" output alike;
				// Trim() below strips a trailing '\r' from the message.
				lineArray = outPut.Split('\n');
				//Will store every line as one array element
				rMessage = null;
				//Will store the string for the plugin return message (visible in nagios)
				pExp = null;
				//Will store the modivfied search expression (Regular expression)
				foreach (string exp in exps)
				{
					// Each expression is wrapped in its own group so an alternation inside one
					// expression does not combine with its neighbours.
					pExp = pExp + "(" + exp + ")|";
					//Cat with a regular expression for searching
				}
				//The last OR (|) symbol has to be removed. End it with the search expression (or the search becomes invalid)
				pExp = pExp.Substring(0, pExp.Length - 1);
				if (debug)
				{
					Console.WriteLine(pExp);
					//Only for debug: Print the search expression
				}
				match = false;
				foreach (string lineString in lineArray)
				{
					// The pattern is matched case-sensitively and unanchored, so it can hit
					// anywhere in a line.
					if (Regex.IsMatch(lineString, pExp))
					{
						match = true;
						// Each hit adds the suffix " - ", which is why the final message drops its
						// last three characters.
						rMessage = rMessage + "Match:" + lineString.Trim() + " - ";
						//Write a match found into the return message (shown in nagios in the detailed view)
					}
				}

				if (match)
				{
					//If a serach string was found then the plugin has to return CRITICAL. In a real nagios evironment this will cause an
					//alert to the monitoring staff.
					ReturnCode = CRITICAL;
				}
				else
				{
					//If no mathc was found write a different message to the return message (shown in nagios in the detailed view)
					rMessage = "No matches found - ";
					//Nothing found means everything is OK. The plugin returns OK.
					ReturnCode = OK;
				}

				//Return the plugins state to nagios
				ExitToNagios(ReturnCode, rMessage.Substring(0, rMessage.Length - 3));
				//The last 3 characters are removed (trailing " - ")
			}
			catch (Exception ex)
			{
                if (debug)
                {
                    Console.WriteLine(ex.StackTrace);
                }
                // PrintUsage below ends in ExitToNagios, so an internal error exits with UNKNOWN.
                Console.WriteLine("Internal Error. Maybe missing arguments or wrong path. Enable debug for details");
				Console.WriteLine("\r\nERROR: " + ex.Message);
				PrintUsage();
				//Print usage if an error occured. Maybe its just a bad argument.
			}
		}

		/// <summary>
		/// Executes the given exe with the given arguments
		/// </summary>
		/// <param name="path">Path to exe</param>
		/// <param name="cmdArgs">Command line arguments to exe</param>
		/// <returns>Console output from exe</returns>
		public static string callExe(string path, string cmdArgs)
		{
			try
			{
				// ExitToNagios ends the process, so no code after this line runs when the file is
				// missing.
				if (!File.Exists(path))
				{
					//Check if path exists
					ExitToNagios(UNKNOWN, "UNKNOWN: File not found (" + path + ")");
				}
				ProcessStartInfo startInfo = new ProcessStartInfo(path, cmdArgs);
				startInfo.UseShellExecute = false;
				startInfo.ErrorDialog = false;
				startInfo.CreateNoWindow = true;
				// Only standard output is captured. Standard error still goes to the console and
				// is not scanned.
				startInfo.RedirectStandardOutput = true;
				// Redirects the standard output of the application so we can catch it -> outPut
				//   By doing this the popup can be closed automatically
				string outPut;
				process = Process.Start(startInfo);
				//Starts the .exe process

				StreamReader sr = process.StandardOutput;
				// ReadToEnd returns only when the child closes its output, so a hanging child is
				// ended only by the timer, which kills it.
				outPut = sr.ReadToEnd();
				//Reads cosole output from .exe

				sr.Close();

				return outPut;
			}
			catch (Exception ex)
			{
				// Environment.Exit does not return, so the null below is never seen by the caller.
				ExitToNagios(UNKNOWN, "UNKNOWN: " + ex.Message);
				//Quit with UNKNOWN if something went wrong. Most common error case would be that the .exe could not be executed.
				return null;
			}
		}

		/// <summary>
		/// Ends the plugin execution and sets return code
		/// </summary>
		/// <param name="returnCode">Nagios return code</param>
		/// <param name="message">Output text in nagios details if clicked on the alert</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static int ExitToNagios(int returnCode, string message)
		{
			// The timer is disabled first so a late Elapsed event does not print a second result
			// while this one is exiting.
			timer.Enabled = false;
			//Always disable timer before exit (time out)
			if (returnCode == OK)
			{
				Console.WriteLine("OK: " + message + "\r\n");
			}
			if (returnCode == WARNING)
			{
				Console.WriteLine("WARNING: " + message + "\r\n");
			}
			if (returnCode == CRITICAL)
			{
				Console.WriteLine("CRITICAL: " + message + "\r\n");
			}
			if (returnCode == UNKNOWN)
			{
				//In the case of UNKNOWN there is already a message which starts with UNKNOWN. Therefore dont
				//print a extra UNKNOWN - it makes no sense.
				Console.WriteLine(message + "\r\n");
			}
			// The exit code is the plugin state: 0 OK, 1 WARNING, 2 CRITICAL, 3 UNKNOWN.
			Environment.Exit(returnCode);
			return 0;
		}

		/// <summary>
		/// Will be executed if timer Interfvall is reached (after n seconds)
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void pluginTimedout(object sender, EventArgs e)
		{
			// The handler runs on a timer thread. It and ExitToNagios hold the same lock, so once it
			// has killed the program, the main thread cannot print a second result.
			process?.Kill(true);
			//End the customer exe and the programs it started, so none is left running
			ExitToNagios(UNKNOWN, "UNKNOWN: Plugin terminated. Timeout achieve (" + timeout + " sec)");
			//Quit with UNKNOWN after n seconds
		}

		/// <summary>
		/// Prints the help text to the command line and quits the plugin
		/// </summary>
		public static void PrintHelp()
		{
			Console.WriteLine();
			Console.WriteLine(PROGRAMNAME + " - " + VERSION);
			Console.WriteLine("Copyright (C) 2014 " + AUTHOR);
			Console.WriteLine("Report Bugs to:" + EMAIL);
			Console.WriteLine();
			Console.WriteLine("check_output plugin for Nagios. Search for errormessages in program output with regular expression");
			Console.WriteLine();
			Console.WriteLine("Usage:");
			Console.WriteLine("     path     - Full path to customer exe (required)");
			Console.WriteLine("     args     - Arguments for customer exe (required)");
			Console.WriteLine("     exp      - Search string as regular expression (required)");
			Console.WriteLine("                Example: exp=\"error;fail\" will search for error and fail");
			Console.WriteLine("     timeout  - Seconds before the plugin times out (default = 15)");
			Console.WriteLine("     version  - Plugin version");
			Console.WriteLine("     help     - Show this text");
			Console.WriteLine("     debug    - Print details. NOT for use with nagios");
			// Help ends the run as UNKNOWN so it is never mistaken for a real check result.
			ExitToNagios(UNKNOWN, null);
		}
		/// <summary>
		/// Prints the usage information
		/// </summary>
		public static void PrintUsage()
		{
			//Print usage
			Console.WriteLine();
			Console.WriteLine("check_output path=<Path to customer.exe> args=<Arguments for customer exe>" + "\r\n");
			Console.WriteLine("Copyright (C) 2014 " + AUTHOR);
			Console.WriteLine("Report Bugs to:" + EMAIL);
			ExitToNagios(UNKNOWN, null);
		}
		/// <summary>
		/// Prints version message
		/// </summary>
		public static void PrintVersion()
		{
			Console.WriteLine();
			Console.WriteLine(PROGRAMNAME + " - " + VERSION);
			Console.WriteLine("Copyright (C) 2014 " + AUTHOR);
			Console.WriteLine("Report Bugs to:" + EMAIL);
			ExitToNagios(UNKNOWN, null);
		}
	}
}
