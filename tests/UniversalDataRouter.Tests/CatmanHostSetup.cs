/*
 * Does catman's part for the add-in tests with the stand-in host objects: a user directory with
 * the RPC settings file and the LED images, a channel table, and the add-in bound as catman binds
 * it. Plain binding passes a plain object for one of the nine, so all nine go through late binding.
 */
using System;
using System.IO;
using catmanHost;
using UniversalDataRouter.CatmanAddIns;
using static UniversalDataRouter.Tests.TestHelper;

namespace UniversalDataRouter.Tests
{
    internal class CatmanHostSetup
    {
        public CatmanHostSetup(string settingsJson = null, bool plainBinding = false)
        {
            Port = FreePort();
            UserDir = Path.Combine(Path.GetTempPath(), "catman-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(UserDir, "RPC"));
            Directory.CreateDirectory(Path.Combine(UserDir, "LEDIMAGES"));
            foreach (var icon in new[] { "001_red_ball.ico", "001_yellow_ball.ico", "001_green_ball.ico" })
                File.WriteAllText(Path.Combine(UserDir, "LEDIMAGES", icon), string.Empty);
            if (settingsJson != "missing")
                File.WriteAllText(Path.Combine(UserDir, "RPC", "CatmanRpcDefaultSettings.json"), settingsJson ?? $"{{ \"IpPort\": {Port} }}");

            Easy = new Easy(UserDir);
            foreach (var (name, group, factor, blockSize) in new[] { ("REF1", 0, 1, 4), ("AUX1", 1, 1, 0), ("REF2", 1, 2, 2), ("AUX2", 0, 2, 0), ("REF3", 0, 1, 3) })
            {
                InOut.Channels.Add(new HostChannel { Name = name, SampleRateGroup = group, OversampleFactor = factor });
                Daq.BlockSizes[InOut.Channels.Count] = (short)blockSize;
            }

            object application = new CatApplication();
            AddIn.AddcatInterface(ref application);
            object easy = Easy, io = InOut, daq = Daq, job = new Job(), test = plainBinding ? new object() : new Test(), panel = new Panel(), graph = new Graph(), ribbon = Ribbon, comm = new Comm();
            AddIn.AddEasyInterfaces(ref easy, ref io, ref daq, ref job, ref test, ref panel, ref graph, ref ribbon, ref comm);
        }

        public int Port { get; }

        public string UserDir { get; }

        public Easy Easy { get; }

        public InOut InOut { get; } = new InOut();

        public Daq Daq { get; } = new Daq();

        public Ribbon Ribbon { get; } = new Ribbon();

        public CatmanRpcAddIn AddIn { get; } = new CatmanRpcAddIn();
    }
}
