/*
 * Start of the Router: does the COM host's part and no more. It creates a Router and reads
 * standard input line by line, "<Method> [argument]", calls that member and prints its result and,
 * where the call gives one, its problems text. Data rows are separated by ';' and values by ','
 * ("Transmit 3,1,2,3;2,4,5"); shorter rows are filled up with zeros. At the end of input it exits.
 */
using System;
using System.Globalization;
using System.Linq;
using UniversalDataRouter;

namespace RouterHost
{
    /// <summary>
    /// Drives one Router from standard input, so its members can be called in any order without the
    /// COM host. Main splits each line into a member name and an argument. Call maps the name to
    /// the Router member, and ParseRows and ParseValues turn the text data into the double arrays
    /// that the Transmit calls take. An exception from any call is printed and the loop goes on.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var router = new Router();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with '#' are skipped, so input files can carry
                // comments.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Only the first space splits the line. "Transmit 3,1,2,3;2,4,5" gives method
                // "Transmit" and argument "3,1,2,3;2,4,5", and a bare "Transmit" gives a null
                // argument.
                var split = line.IndexOf(' ');
                var method = split < 0 ? line : line.Substring(0, split);
                var argument = split < 0 ? null : line.Substring(split + 1).Trim();
                try
                {
                    Console.WriteLine($"{method}: {Call(router, method, argument, out var problems)}");
                    if (problems != null) Console.WriteLine(problems);
                }
                catch (Exception ex)
                {
                    // Parse errors in the argument and exceptions from the Router both end up
                    // here, and then the next line is read.
                    Console.WriteLine($"{method} failed: {ex.Message}");
                }
            }

            Environment.Exit(0);
        }

        private static object Call(Router router, string method, string argument, out string problems)
        {
            // Members without a problems output leave this null, so Main prints only their result.
            problems = null;
            object data;
            double[,] rows;
            switch (method)
            {
                case "Initialize":
                    return argument == null ? router.Initialize() : router.Initialize(argument, out problems);
                case "GetJsonPluginDescriptions":
                    return router.GetJsonPluginDescriptions();
                case "GetJsonPluginInfos":
                    return router.GetJsonPluginInfos();
                case "Configure":
                    return router.Configure(argument, out problems);
                case "Prepare":
                    return router.Prepare(argument, out problems);
                case "Connect":
                    return router.Connect(out problems);
                case "IsConnected":
                    return router.IsConnected;
                case "IsPluginConnected":
                    return router.IsPluginConnected(argument);
                // The guard picks the overload without data when no argument was given; any other
                // Transmit line goes on to the next case.
                case "Transmit" when argument == null:
                    return router.Transmit(out problems);
                case "Transmit":
                    // data and rows are the same array. rows gives the row and column counts, and
                    // data is the object the Router takes by ref. For "3,1,2,3;2,4,5" that is 2
                    // rows and 4 columns.
                    data = rows = ParseRows(argument);
                    return router.Transmit(8, rows.GetLength(0), rows.GetLength(1), ref data, out problems);
                case "TransmitMultipleChannels":
                    data = rows = ParseRows(argument);
                    return router.TransmitMultipleChannels(8, rows.GetLength(0), rows.GetLength(1), ref data, out problems);
                case "TransmitSingleChannel":
                case "TransmitTimeChannel":
                    // The argument is "<channel> <values>". For example, "2 1.5,2.5" gives channel
                    // 2 and a count of 2 values.
                    var parts = argument.Split(' ');
                    data = ParseValues(parts[1]);
                    var channel = int.Parse(parts[0], CultureInfo.InvariantCulture);
                    var count = ((double[])data).Length;
                    return method == "TransmitSingleChannel"
                        ? router.TransmitSingleChannel(channel, 8, count, ref data, out problems)
                        : router.TransmitTimeChannel(channel, 8, count, ref data, out problems);
                case "ExecuteOnEvent":
                    return router.ExecuteOnEvent(argument, out problems);
                case "GetJsonLastTransmissionProblems":
                    return router.GetJsonLastTransmissionProblems(argument, out problems);
                case "GetJsonCurrentPreparations":
                    return router.GetJsonCurrentPreparations(argument);
                case "Start":
                    return router.Start(out problems);
                case "Stop":
                    return router.Stop(out problems);
                case "Disconnect":
                    return router.Disconnect(out problems);
                case "Terminate":
                    // Terminate returns nothing, so a fixed text is printed as its result.
                    router.Terminate();
                    return "done";
                default:
                    return "unknown method";
            }
        }

        /// <summary>
        /// Values are parsed with the invariant culture, so '.' is the decimal point whatever the
        /// machine's locale.
        /// </summary>
        private static double[] ParseValues(string values) =>
            values.Split(',').Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();

        private static double[,] ParseRows(string rows)
        {
            // Each row takes the length of the longest one. The new array starts zeroed, so a
            // shorter row such as 2,4,5 beside 3,1,2,3 keeps a 0 in its last column.
            var values = rows.Split(';').Select(ParseValues).ToArray();
            var data = new double[values.Length, values.Max(row => row.Length)];
            for (var row = 0; row < values.Length; row++)
                for (var column = 0; column < values[row].Length; column++)
                    data[row, column] = values[row][column];
            return data;
        }
    }
}
