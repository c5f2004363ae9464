/*
 * The Router used as its COM host uses it, with the stand-in plugins that the build put into the
 * common data folder: the producer writes each message as a line "<topic> <payload>" of a file.
 * Every test class that makes a Router, also through the catman add-in, is in the collection
 * "Router": Initialize fills the plugin factory's static registry, which is not made for calls
 * from parallel threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using UniversalDataRouter.Plugin.Interface;
using UniversalDataRouter.Plugin.Interface.Interfaces;
using Xunit;
using static UniversalDataRouter.Tests.TestHelper;

namespace UniversalDataRouter.Tests
{
    /// <summary>
    /// It joins the "Router" collection for the reason in the file's opening comment.
    /// </summary>
    [Collection("Router")]
    public class RouterTests
    {
        /// <summary>
        /// Each test instance writes its own output file, so the lines it reads come only from its
        /// own router.
        /// </summary>
        private readonly string _output = Path.Combine(Path.GetTempPath(), "router-" + Guid.NewGuid().ToString("N") + ".txt");
        private readonly int _echoPort = FreePort();

        /// <summary>
        /// Template 1 formats channels as "Name=average/max" with F1, and template 2 drops the main
        /// topic and publishes one topic for each channel; the plant/json channel publishes only
        /// its calculations, whose mean has a reduction of 2 blocks.
        /// </summary>
        private string Settings => @"{
  'FileProducer': {
    'OutputFile': '" + _output + @"',
    'PayloadTemplates': [
      { 'Id': 1, 'Configuration': { 'BeginSequence': '[', 'EndSequence': ']', 'Separator': ';', 'ValueFormat': 'F1',
        'ChannelData': { 'Format': '{0}={1}/{2}', 'Arguments': [ 'Name', 'SamplesAverage', 'Max' ] } } },
      { 'Id': 2, 'IgnoreMainTopicOnOff': 1, 'CreateChannelTopicsOnOff': 1 } ],
    'Topics': [
      { 'Path': 'plant/json', 'PayloadFormat': 'Json', 'Channels': [ { 'DataIndex': 0, 'TimeIndex': 0, 'Name': 'Force', 'Unit': 'N', 'PublishOnlyCalculationsOnOff': 1,
          'Calculations': [ { 'Name': 'mean', 'Type': 'AVERAGE', 'Reduction': 2 } ] } ] },
      { 'Path': 'plant/custom', 'PayloadFormat': 'Custom', 'PayloadTemplateId': 1, 'Channels': [ { 'DataIndex': 0, 'Name': 'Force' }, { 'DataIndex': 1, 'Name': 'Strain' } ] },
      { 'Path': 'plant/line', 'PayloadFormat': 'Custom', 'PayloadTemplateId': 2, 'Channels': [ { 'DataIndex': 1, 'Name': 'Strain' } ] },
      { 'Path': 'plant/average', 'PayloadFormat': 'BlockAverageToString', 'Channels': [ { 'DataIndex': 1, 'Name': 'Strain' } ] } ] },
  'EchoServer': { 'IpPort': " + _echoPort + @" }
}";

        /// <summary>
        /// The problems text is passed as the assertion message, so a failed step shows what the
        /// router reported.
        /// </summary>
        private Router NewRouter(bool connect = true)
        {
            var router = new Router();
            Assert.True(router.Initialize());
            Assert.True(router.Configure(Settings, out var problems), problems);
            if (connect) Assert.True(router.Connect(out problems), problems);
            return router;
        }

        internal static List<string> ProblemMessages(string jsonProblems) =>
            JArray.Parse(jsonProblems.Split('\r')[0]).Select(problem => (string)problem["Message"]).ToList();

        private List<string> Lines()
        {
            if (!File.Exists(_output)) return new List<string>();
            // FileShare.ReadWrite lets the file be read while the producer still holds it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(_output, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Publishing is asynchronous, so Written waits for the line through Eventually instead of
        /// checking once.
        /// </summary>
        private bool Written(string line) => Eventually(() => Lines().Contains(line));

        [Fact]
        public void Initialize_SetsUpLoggingAndLoadsThePlugins_WhichTheCatalogueLists()
        {
            var router = new Router();
            Assert.True(router.Initialize());
            var descriptions = JObject.Parse(router.GetJsonPluginDescriptions());
            // The ordinal order puts "AVERAGE" before "EchoServer" because upper-case letters sort
            // first.
            Assert.Equal(new[] { "AVERAGE", "EchoServer", "FileProducer", "LineDevice" }, descriptions.Properties().Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("/", (string)JObject.Parse(router.GetJsonPluginInfos())["FileProducer"]["DefaultTopicStructureSeparator"]);
            Assert.Contains("Json", Router.PluginInfos["FileProducer"].PayloadFormats);
            Assert.Equal((string)descriptions["LineDevice"], Router.PluginDescriptions["LineDevice"]);

            router.Configure("{}", out var problems);
            // Configure("{}") is called only for its problems text; the part after the log file
            // hint is the path of the log file.
            var logFile = problems.Split(new[] { "For more details see log file: " }, StringSplitOptions.None)[1];
            Assert.True(File.Exists(logFile));
            Assert.Contains("Plugin registered: FileProducer", File.ReadAllText(logFile));
        }

        public class ScanThrowingPlugin : IPlugin
        {
            /// <summary>
            /// The constructor always throws, so any scan that tries to make this plugin meets a
            /// failure.
            /// </summary>
            public ScanThrowingPlugin() => throw new InvalidOperationException("A broken plugin");
            public string Name => nameof(ScanThrowingPlugin);
            public string Description => Name;
            public IPluginInfo Info => null;
        }

        public class ScanLaterPlugin : IPlugin
        {
            // Made only while its test runs, so no other scan lists it.
            public ScanLaterPlugin()
            {
                // Without the AppDomain flag, the constructor throws like the class above.
                if (AppDomain.CurrentDomain.GetData(nameof(ScanLaterPlugin)) == null) throw new InvalidOperationException("Outside its test");
            }
            public string Name => nameof(ScanLaterPlugin);
            public string Description => Name;
            public IPluginInfo Info => null;
        }

        [Fact]
        public void LoadPlugins_SkipsAPluginThatCannotBeMade_AndScansTheRest()
        {
            var folder = Path.Combine(Path.GetTempPath(), "plugins-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The test assembly is copied under a new name into an empty folder, so the scan sees
            // one file holding both plugin classes.
            File.Copy(typeof(RouterTests).Assembly.Location, Path.Combine(folder, "ScanPlugins.dll"));
            // The flag lets ScanLaterPlugin be made only for this test.
            AppDomain.CurrentDomain.SetData(nameof(ScanLaterPlugin), true);
            try
            {
                PluginFactory.LoadPlugins(folder);
                // ScanLaterPlugin is listed even though ScanThrowingPlugin in the same assembly
                // throws.
                Assert.Contains(PluginFactory.CreatePlugins(), plugin => plugin.Name == nameof(ScanLaterPlugin));
            }
            finally
            {
                // Clearing the flag in finally holds even when the assertion fails.
                AppDomain.CurrentDomain.SetData(nameof(ScanLaterPlugin), null);
            }
        }

        [Fact]
        public void Configure_CreatesTheNamedPlugins_AndReportsUnknownFailingAndUnparsableOnes()
        {
            var router = NewRouter(connect: false);
            Assert.False(router.Configure("{ 'Nope': {}, 'AVERAGE': {}, 'FileProducer': {} }", out var problems));
            // Both "Nope" and "AVERAGE" are unknown as client plugins, FileProducer without
            // OutputFile fails its own check, and a summary message comes last.
            Assert.Equal(new[] { "Unknown plugin interface type", "Unknown plugin interface type", "No output file given", "At least one plugin could not be correctly configured" }, ProblemMessages(problems));
            // A plugin entry whose value is not an object fails at parsing the settings;
            // unparsable text fails at the whole configuration.
            Assert.False(router.Configure("{ 'EchoServer': 5 }", out problems));
            Assert.Equal("Parsing settings failed", ProblemMessages(problems)[0]);
            Assert.False(router.Configure("{", out problems));
            Assert.Equal(new[] { "Parsing configuration settings failed" }, ProblemMessages(problems));
            // A failed configuration leaves no plugins.
            Assert.True(router.Connect(out problems));
            // Connect succeeds with nothing to connect, but IsConnected stays false.
            Assert.False(router.IsConnected);
        }

        [Fact]
        public void Prepare_HandsThePreparationsToEachClientPlugin()
        {
            var router = NewRouter(connect: false);
            // The preparations are handed to each client plugin and can be read back per plugin.
            Assert.True(router.Prepare("{ 'MeasurementStartTime': 12.5 }", out var problems), problems);
            Assert.Equal(12.5, (double)JObject.Parse(router.GetJsonCurrentPreparations("FileProducer"))["MeasurementStartTime"]);
            // A name that selects no plugin gives default preparations with a start time of 0, and
            // a value that is not an object is rejected.
            Assert.Equal(0, (double)JObject.Parse(router.GetJsonCurrentPreparations("Nope"))["MeasurementStartTime"]);
            Assert.False(router.Prepare("12.5", out problems));
            Assert.Equal(new[] { "Parsing preparation settings failed" }, ProblemMessages(problems));
        }

        [Fact]
        public void Connect_IsConnected_IsPluginConnected_Disconnect()
        {
            var router = NewRouter(connect: false);
            Assert.False(router.IsConnected);
            Assert.True(router.Connect(out _));
            Assert.True(router.IsConnected);
            Assert.True(router.IsPluginConnected("FileProducer"));
            // A name that selects no plugin counts as connected.
            Assert.True(router.IsPluginConnected("Nope"));
            Assert.True(router.Disconnect(out _));
            Assert.False(router.IsConnected);
            Assert.False(router.IsPluginConnected("FileProducer"));
            // A fresh router with no configuration is not connected.
            Assert.False(new Router().IsConnected);
        }

        [Fact]
        public void Disconnect_StopsTheRealtimeReceiverOfADevicePlugin_WithoutProblems()
        {
            var router = new Router();
            var devicePort = FreePort();
            Assert.True(router.Initialize());
            // Stopping races with the receiver thread's own exit, so a few rounds are run.
            for (var round = 0; round < 20; round++)
            {
                // LineDevice is configured directly as a client plugin here, with sample rate 0 so
                // it runs a realtime receiver.
                Assert.True(router.Configure("{ 'LineDevice': { 'DaqSettings': { 'SampleRate': 0 }, 'Options': {}, 'Channels': [ { 'Name': 'A', 'Unit': 'V' } ], 'Port': " + devicePort + " } }", out var problems), problems);
                Assert.True(router.Connect(out problems), problems);
                // Disconnect is only called once the device port accepts, so the receiver has
                // really started.
                Assert.True(Eventually(() => !Refused(devicePort)));
                Assert.True(router.Disconnect(out problems), problems);
                // Disconnect may give true and still report problems, so the message list must
                // also be empty.
                Assert.Empty(ProblemMessages(problems));
            }
        }

        [Fact]
        public void Transmit_PublishesTopicPayloads_WithStatisticsChannelTopicsAndCalculations()
        {
            var router = NewRouter();
            // Row: sample count, samples, then overflow columns read as maximum, minimum and average.
            object block = new object[,] { { 2, 1.0, 3.0, 9, 1, 2 }, { 3, 10, 20, 30, 0, 0 } };
            // Worked through with template 1: Force's samples 1 and 3 average 2.0 and its max
            // column is 9; Strain's samples 10, 20 and 30 average 20.0, but its max column holds
            // 0, so the max comes from the column and not from the samples.
            Assert.True(router.Transmit(8, 2, 6, ref block, out var problems), problems);
            Assert.True(Written("plant/custom [Force=2.0/9;Strain=20.0/0]"));
            Assert.True(Written("plant/average 20"));
            // Template 2 publishes no plant/line line, only one topic for the Strain channel.
            Assert.True(Written("line/Strain 20"));
            // Because only calculations are published, Force carries its statistics with no
            // samples, and the mean's Result is still 0.0 since only one of its 2 blocks has
            // arrived.
            Assert.True(Written("plant/json [{\"Name\":\"Force\",\"Unit\":\"N\",\"SampleRateGroup\":0,\"TimeBetweenSamples\":0.0,\"MaxValue\":9.0,\"MinValue\":1.0,\"Average\":2.0,\"NumberOfSamples\":0,\"Samples\":[],\"NumberOfCalculations\":1,\"Calculations\":[{\"Name\":\"mean\",\"Type\":\"AVERAGE\",\"Result\":0.0}]}]"));

            // The calculation gives its result every second block, over both blocks.
            object next = new double[,] { { 2, 5, 7 }, { 1, 1, 0 } };
            Assert.True(router.Transmit(8, 2, 3, ref next, out problems), problems);
            // The second block gives Force samples 5 and 7, so the mean over 1, 3, 5 and 7 is 4.0.
            Assert.True(Eventually(() => Lines().Any(line => line.StartsWith("plant/json") && line.Contains("\"Result\":4.0"))));
        }

        [Fact]
        public void Transmit_RefusesBadShapesAndSampleCounts()
        {
            var router = NewRouter();
            foreach (var (data, rows, columns) in new (object, int, int)[]
            {
                (new double[] { 1, 2 }, 1, 2), (new[] { new double[] { 1, 2 } }, 1, 2), (new double[,] { { 1, 2 } }, 1, 3),
                (new double[,] { { 3, 1, 2 } }, 1, 3), (new double[,] { { -1, 1 } }, 1, 2), (null, 0, 0)
            })
            {
                var items = data;
                Assert.False(router.Transmit(8, rows, columns, ref items, out var problems));
                Assert.Equal(new[] { "Analyzing data items structure failed" }, ProblemMessages(problems));
            }

            object objects = new object[,] { { 1, 2 } };
            // An object[,] block is refused here although Transmit took one above.
            Assert.False(router.TransmitMultipleChannels(8, 1, 2, ref objects, out _));
            object samples = new double[] { 1, 2, 3 };
            // A column count other than the array's length of 3 is refused, for samples and for
            // timestamps alike.
            Assert.False(router.TransmitSingleChannel(0, 8, 2, ref samples, out _));
            Assert.False(router.TransmitTimeChannel(0, 8, 4, ref samples, out _));
            object empty = new double[,] { { 0, 7, 8 } };
            // A row whose sample count is 0 is accepted but publishes nothing.
            Assert.True(router.Transmit(8, 1, 3, ref empty, out _));
            Assert.Empty(Lines());
        }

        [Fact]
        public void TransmitMultipleChannels_AndTransmitList_PublishKeyedChannels()
        {
            var router = NewRouter();
            object block = new double[,] { { 1, 2 }, { 3, 4 } };
            Assert.True(router.TransmitMultipleChannels(8, 2, 2, ref block, out var problems), problems);
            // These calls write each channel as "index:samples", samples joined by "," and
            // channels by a space, whatever the topic's format.
            Assert.True(Written("plant/average 0:1,2 1:3,4"));
            // The list overload keys its arrays by position, so one array becomes channel 0.
            Assert.True(router.Transmit(new List<double[]> { new double[] { 5 } }, out problems), problems);
            Assert.True(Written("plant/custom 0:5"));

            // A topic's format problem is the caller's; the publishing tasks queue none.
            Assert.True(router.Disconnect(out problems), problems);
            var mixed = new Router();
            // Template 9 is not listed, so the "bad" topic has an unsupported format, yet
            // Configure still succeeds.
            Assert.True(mixed.Configure("{ 'FileProducer': { 'OutputFile': '" + _output + "', 'Topics': [ { 'Path': 'bad', 'PayloadFormat': 'Custom', 'PayloadTemplateId': 9 }, { 'Path': 'raw', 'PayloadFormat': 'Json' }, { 'Path': 'raw2', 'PayloadFormat': 'Json' } ] } }", out problems), problems);
            Assert.True(mixed.Connect(out problems), problems);
            // The call gives false for the bad topic, while the two Json topics are still written.
            Assert.False(mixed.TransmitMultipleChannels(8, 2, 2, ref block, out problems));
            Assert.Contains("Unsupported payload format for topic \"bad\"", ProblemMessages(problems));
            Assert.True(Written("raw 0:1,2 1:3,4") && Written("raw2 0:1,2 1:3,4"));
            // No transmission problem may be queued for the bad topic; the 500 limits how long
            // Eventually waits.
            Assert.False(Eventually(() => mixed.GetJsonLastTransmissionProblems(out problems) > 0, 500));
        }

        [Fact]
        public void TransmitSingleChannel_AndTransmitSamples_PublishOneChannel()
        {
            var router = NewRouter();
            // An object array mixing int and double is accepted, and the channel key 1 leads the
            // line.
            object samples = new object[] { 5, 6.5 };
            Assert.True(router.TransmitSingleChannel(1, 8, 2, ref samples, out var problems), problems);
            Assert.True(Written("plant/line 1:5,6.5"));
            Assert.True(router.TransmitSamples(new KeyValuePair<int, double[]>(3, new double[] { 1 }), out problems), problems);
            Assert.True(Written("plant/json 3:1"));
        }

        [Fact]
        public void TransmitTimeChannel_StoresTimestampsThatTheNextSamplesCarry()
        {
            var router = NewRouter();
            object timestamps = new double[] { 0.1, 0.2 };
            Assert.True(router.TransmitTimeChannel(0, 8, 2, ref timestamps, out var problems), problems);
            Assert.True(router.TransmitTimestamps(new KeyValuePair<int, double[]>(7, new double[] { 9 }), out problems), problems);
            object samples = new double[] { 1, 2 };
            // The timestamps stored for channel 0 are attached to its next samples after "@" in
            // the Json topic, but not in the Custom one.
            Assert.True(router.TransmitSingleChannel(0, 8, 2, ref samples, out problems), problems);
            Assert.True(Written("plant/json 0:1,2@0.1,0.2"));
            Assert.True(Written("plant/custom 0:1,2"));
        }

        [Fact]
        public void TransmitWithoutData_PublishesEmptyPayloads_AndQueuesTheMissingChannels()
        {
            var router = NewRouter();
            Assert.True(router.Transmit(out var problems), problems);
            // With no data, template 1 still writes its begin and end sequences with nothing
            // between them.
            Assert.True(Written("plant/custom []"));
            Assert.True(Eventually(() => Lines().Count == 3));
            // The missing channel is not returned by Transmit but queued, and is read back per
            // plugin.
            Assert.True(Eventually(() => router.GetJsonLastTransmissionProblems("FileProducer", out problems) > 0 && ProblemMessages(problems).Contains("Invalid data index \"1\" for topic \"plant/average\"")));
        }

        [Fact]
        public void ExecuteOnEvent_SwitchesPublishing_AndControlsThePlugin()
        {
            var router = NewRouter();
            object samples = new double[] { 1 };
            // While publishing is stopped, channel 4's sample is accepted but never written, as
            // the last check shows.
            Assert.True(router.ExecuteOnEvent("{ \"StopPublishing\": {} }", out var problems), problems);
            Assert.True(router.TransmitSingleChannel(4, 8, 1, ref samples, out problems), problems);
            // A PluginControl object is handed to the named plugin; FileProducer writes its Note
            // as a control line.
            Assert.True(router.ExecuteOnEvent("{ \"PluginControl\": { \"FileProducer\": { \"Note\": \"marker\" } } }", out problems), problems);
            Assert.True(Written("control #marker"));
            Assert.True(router.ExecuteOnEvent("{ \"StartPublishing\": {} }", out problems), problems);
            Assert.True(router.TransmitSingleChannel(5, 8, 1, ref samples, out problems), problems);
            Assert.True(Written("plant/json 5:1"));
            Assert.DoesNotContain(Lines(), line => line.Contains("4:1"));

            // EchoServer does not take a control object, a value that is not an object is refused,
            // and an unknown event type gives its own message.
            Assert.False(router.ExecuteOnEvent("{ \"PluginControl\": { \"EchoServer\": { \"Note\": \"x\" } } }", out problems));
            Assert.Equal(new[] { "Invalid json plugin control object detected" }, ProblemMessages(problems));
            Assert.False(router.ExecuteOnEvent("{ \"PluginControl\": { \"FileProducer\": 5 } }", out problems));
            Assert.False(router.ExecuteOnEvent("{ \"Reboot\": {} }", out problems));
            Assert.Equal(new[] { "Invalid event info type detected" }, ProblemMessages(problems));
        }

        [Fact]
        public void GetJsonLastTransmissionProblems_DrainsTheQueuedProblems()
        {
            var router = NewRouter(connect: false);
            object samples = new double[] { 1 };
            // Without Connect, the transmit fails and the failure is also queued under
            // FileProducer.
            Assert.False(router.TransmitSingleChannel(0, 8, 1, ref samples, out var problems));
            Assert.Equal(new[] { "Publishing failed: not connected", "At least one plugin could not correctly transmit data items" }, ProblemMessages(problems));
            // The per-plugin call reads only that plugin's queue, so EchoServer has none, while
            // the call without a name drains all queues: 1 the first time, 0 after.
            Assert.Equal(0, router.GetJsonLastTransmissionProblems("EchoServer", out problems));
            Assert.Equal(1, router.GetJsonLastTransmissionProblems(out problems));
            Assert.Equal("FileProducer", (string)JArray.Parse(problems.Split('\r')[0])[0]["PluginUniqueId"]);
            Assert.Equal(0, router.GetJsonLastTransmissionProblems(out problems));
        }

        [Fact]
        public void StartAndStop_RunTheServerPlugins()
        {
            var router = NewRouter(connect: false);
            // Stop before Start fails, since no server is running.
            Assert.False(router.Stop(out var problems));
            Assert.Equal("Stopping the server failed", ProblemMessages(problems)[0]);
            Assert.True(router.Start(out problems), problems);
            using (var client = Connect(_echoPort))
            {
                Assert.Equal("hello", client.ExecuteQuery("hello"));
                Assert.True(router.Stop(out problems), problems);
                // Stop closes the client's open connection, so the next query gives null.
                Assert.Null(client.ExecuteQuery("again"));
            }
            Assert.Throws<SocketException>(() => new TcpClient("localhost", _echoPort));

            var outOfRange = new Router();
            // Configure accepts port 70000, above the 65535 that TCP allows; the failure only
            // comes at Start.
            Assert.True(outOfRange.Configure("{ 'EchoServer': { 'IpPort': 70000 } }", out problems), problems);
            Assert.False(outOfRange.Start(out problems));
            Assert.Equal("Starting the server failed", ProblemMessages(problems)[0]);
        }
    }
}
