/*
 * Routes trace output to the console, then wraps the command-line arguments in AppArguments.
 */
using ACL.Sys;
using System.Diagnostics;

namespace Payment.Mollie
{
	internal class Program
	{
		static void Main(string[] args)
		{
			Trace.Listeners.Add(new ConsoleTraceListener());

			AppArguments arguments = new AppArguments(args);
		}
	}
}
