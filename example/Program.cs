/*
 * Runs an SLC-to-.qdt conversion from seven command-line arguments on a worker task. Every half
 * second it prints ToData.Result("1") as progress, and it prints the returned status at the end;
 * Ctrl+C calls ToData.Result("0") to stop the conversion.
 */
using System;
using System.Threading.Tasks;
using ToDataDll;

namespace ToDataExample
{
    /// <summary>
    /// Converts an SLC file into a .qdt file, printing the progress while it runs. Ctrl+C stops
    /// the conversion.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 7)
            {
                Console.WriteLine("usage: ToDataExample <source.slc> <destination folder> <file name> <Ylength> <thickness um> <layers> <rotate 0|1>");
                return;
            }
            Console.CancelKeyPress += (sender, e) =>
            {
                // Keeping the process alive lets the worker finish, so the final status still
                // prints.
                e.Cancel = true;
                Console.WriteLine("stop: " + ToData.Result("0"));
            };
            Task<string> run = Task.Run(() => ToData.SlcToData(args[0], args[1], args[2],
                int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6])));
            while (!run.Wait(500))
                Console.WriteLine("progress: " + ToData.Result("1") + " %");
            Console.WriteLine("status: " + run.Result);
        }
    }
}
