/*
 * Runs the gateway as a standalone test listener, with trace output on the console. When a PSPID
 * argument is given, the command-line settings replace Config.Default before anything reads it.
 * Otherwise the stored configuration is loaded on first use.
 */
using System.Diagnostics;

using ACL.Sys;

namespace GarreMex.Payment.Ogone;

internal class Program
{
    static void Main(string[] args)
    {
        Trace.Listeners.Add(new ConsoleTraceListener());

        var arguments = new AppArguments(args);

        var PSPID = arguments["PSPID"];

        if (PSPID != null)
        {
            Config.Default = new Config
            {
                PSPID = PSPID,
                SHAIn = arguments["SHAIn"],
                SHAOut = arguments["SHAOut"],
                URL = arguments["URL"],
                Active = true
            };
        }

        PaymentEngine.TestListen(arguments["listen"], new Gateway());
    }
}
