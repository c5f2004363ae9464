/*
 * Start of the catman RPC add-in: does catman's part and no more, with the stand-in host objects.
 * It builds the IO channel table and the DAQ block sizes from a channel file (one channel a line:
 * name, sample rate group, oversample factor, block size), points GetUserDir at the shipped user
 * directory (UniversalDataRouter) or the one named on the command line, creates the add-in,
 * binds it and runs it as catman does, and prints VersionString and CanUnload. Then each line of
 * standard input is an auto-execute stage number with an optional parameter: a file name for the
 * project stages, a file handle for the file-close stages. At the end of input it exits.
 */
using System;
using System.IO;
using System.Linq;
using catmanHost;
using UniversalDataRouter.CatmanAddIns;

namespace CatmanHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: CatmanHost <channel file> [user directory]");
                return 2;
            }

            var userDir = args.Length == 2 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../UniversalDataRouter");
            var easy = new Easy(Path.GetFullPath(userDir));
            var io = new InOut();
            var daq = new Daq();
            foreach (var fields in File.ReadAllLines(args[0]).Where(line => line.Trim().Length > 0 && !line.StartsWith("#")).Select(line => line.Split(',')))
            {
                io.Channels.Add(new HostChannel { Name = fields[0].Trim(), SampleRateGroup = int.Parse(fields[1]), OversampleFactor = int.Parse(fields[2]) });
                daq.BlockSizes[io.Channels.Count] = short.Parse(fields[3]);
            }

            var addIn = new CatmanRpcAddIn();
            object application = new CatApplication();
            addIn.AddcatInterface(ref application);
            object o1 = easy, o2 = io, o3 = daq, o4 = new Job(), o5 = new Test(), o6 = new Panel(), o7 = new Graph(), o8 = new Ribbon(), o9 = new Comm();
            addIn.AddEasyInterfaces(ref o1, ref o2, ref o3, ref o4, ref o5, ref o6, ref o7, ref o8, ref o9);
            addIn.Run();
            Console.WriteLine($"VersionString: {addIn.VersionString}, CanUnload: {addIn.CanUnload}");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var fields = line.Trim().Split(new[] { ' ' }, 2);
                if (!int.TryParse(fields[0], out var stage)) continue;
                var parameter = fields.Length < 2 ? null : stage == 30 || stage == 31 ? (object)short.Parse(fields[1]) : fields[1];
                addIn.AutoExecute(stage, parameter);
                Console.WriteLine($"stage {stage} done: IsJobStarted {addIn.IsJobStarted}, ReadBlockCounter {addIn.ReadBlockCounter}");
            }

            Environment.Exit(0);
            return 0;
        }
    }
}
