/*
 * Runs the scenario file named by the single argument and prints the result. It exits with 2 on
 * wrong arguments, with 1 after writing any exception to standard error, and with 0 otherwise.
 */
using System;
using System.IO;

namespace ApprovalHost
{
    // Usage: ApprovalHost <scenario.json>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: ApprovalHost <scenario.json>");
                return 2;
            }
            try
            {
                var view = ScenarioRunner.Run(File.ReadAllText(args[0]));
                ScenarioRunner.Print(view, Console.Out);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }
    }
}
