/*
 * Console entry point that runs one named example from the table.
 */
using System;
using System.Collections.Generic;

namespace Examples
{
    public static class Program
    {
        static readonly Dictionary<string, Action> All = new Dictionary<string, Action>
        {
            { "launcher", LauncherExample.Run },
            { "account", AccountExample.Run },
            { "toast", ToastExample.Run },
            { "dragout", DragOutExample.Run },
        };

        public static int Main(string[] args)
        {
            // Anything but exactly one known name prints the usage line, built from the table's
            // keys, and returns 1. For example, "toast" runs ToastExample.Run and returns 0.
            if (args.Length != 1 || !All.TryGetValue(args[0], out var run))
            {
                Console.WriteLine("usage: mono Examples.exe <" + string.Join("|", All.Keys) + ">");
                return 1;
            }
            run();
            return 0;
        }
    }
}
