/*
 * Picks an example by its first argument and passes the remaining arguments on; an unknown or
 * missing name prints a usage line and returns 2.
 */
using System;

namespace Examples
{
    /// <summary>One short example per library, chosen by the first argument.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string which = args.Length > 0 ? args[0] : "";
            string[] rest = new string[Math.Max(0, args.Length - 1)];
            // For spam rules m.eml, rest gets the two arguments after the name; with no arguments
            // the copy start and rest's length are both 0, so the copy does nothing.
            Array.Copy(args, Math.Min(1, args.Length), rest, 0, rest.Length);
            switch (which)
            {
                case "events": EventsExample.Run(rest); return 0;
                case "common": CommonExample.Run(rest); return 0;
                case "activesync": ActiveSyncExample.Run(rest); return 0;
                case "signing": SigningExample.Run(rest); return 0;
                case "spam": SpamExample.Run(rest); return 0;
                case "standards": StandardsExample.Run(rest); return 0;
                default:
                    Console.Error.WriteLine("usage: Examples.exe events|common|activesync|signing|spam|standards [args]");
                    return 2;
            }
        }
    }
}
