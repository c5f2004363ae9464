/*
 * External devices through the Router: Initialize with a router configuration starts one command
 * server per device over the stand-in device plugin, a device sends lines to the plugin's port,
 * and a command client drives the acquisition; Terminate stops the servers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Xunit;
using static UniversalDataRouter.Tests.RouterTests;
using static UniversalDataRouter.Tests.TestHelper;

namespace UniversalDataRouter.Tests
{
    /// <summary>
    /// The class shares the "Router" collection, so xUnit never runs it in parallel with
    /// RouterTests.
    /// </summary>
    [Collection("Router")]
    public class ExternalDeviceTests : IDisposable
    {
        /// <summary>
        /// Four separate ports: the two command servers that the router configuration opens, and
        /// the two device listeners that the settings file gives the plugin.
        /// </summary>
        private readonly int _realtimePort = FreePort();
        private readonly int _polledPort = FreePort();
        private readonly int _realtimeDevicePort = FreePort();
        private readonly int _polledDevicePort = FreePort();
        /// <summary>
        /// The settings file is written into the Router's common data folder; xUnit makes a new
        /// instance for each test, so every test writes it afresh and Dispose deletes it.
        /// </summary>
        private readonly string _settingsFile = Path.Combine(new Router().CommonDataPath, "ExternalDevicesSettings.json");

        public ExternalDeviceTests()
        {
            const string channels = "'Channels': [ { 'Name': 'Temperature', 'Unit': 'degC' }, { 'Name': 'Pressure', 'Unit': 'bar' } ]";
            // DEV1 has sample rate 0 and runs in realtime; DEV2 has rate 4 and is polled, and its
            // option makes its channel names carry the prefix "DEV2_".
            File.WriteAllText(_settingsFile, $@"{{
  'DEV1': {{ 'DaqSettings': {{ 'SampleRate': 0, 'BufferCapacity': 10 }}, 'Options': {{}}, {channels}, 'Port': {_realtimeDevicePort} }},
  'DEV2': {{ 'DaqSettings': {{ 'SampleRate': 4, 'BufferCapacity': 10 }}, 'Options': {{ 'AddIdentifierToChannelName': true }}, {channels}, 'Port': {_polledDevicePort} }} }}");
        }

        public void Dispose() => File.Delete(_settingsFile);

        /// <summary>
        /// The default lists both devices on the LineDevice plugin with their command ports; a
        /// devices text replaces the whole list.
        /// </summary>
        private string Configuration(string devices = null) =>
            "{ 'ExternalDevices': [ " + (devices ?? $"{{ 'Identifier': 'DEV1', 'Plugin': 'LineDevice', 'Port': {_realtimePort} }}, {{ 'Identifier': 'DEV2', 'Plugin': 'LineDevice', 'Port': {_polledPort} }}") + " ] }";

        private static StreamWriter ConnectDevice(int port)
        {
            TcpClient device = null;
            // The device's listener opens only after Initialize has started the plugin, so
            // connecting is retried until a SocketException no longer comes.
            Assert.True(Eventually(() =>
            {
                try { device = new TcpClient("localhost", port); return true; }
                catch (SocketException) { return false; }
            }));
            // NewLine "\n" ends each written reading as one line, and AutoFlush sends it at once.
            return new StreamWriter(device.GetStream()) { AutoFlush = true, NewLine = "\n" };
        }

        [Fact]
        public void CommandServers_RunTheAcquisition_RealtimeAndPolled_UntilTerminate()
        {
            var router = new Router();
            Assert.True(router.Initialize(Configuration(), out var problems), problems);

            using (var device = ConnectDevice(_realtimeDevicePort))
            using (var client = Connect(_realtimePort))
            {
                Assert.Equal("DEV1", client.ExecuteQuery("NAME?"));
                // Queries are case-insensitive ("channels?" here, "CHANNELS?" below), and channels
                // are listed as "name,unit" pairs joined by ";".
                Assert.Equal("Temperature,degC;Pressure,bar", client.ExecuteQuery("channels?"));
                Assert.Equal("0", client.ExecuteQuery("RUNNING?"));
                // START takes a channel name, also matched without regard to case: "temperature"
                // selects Temperature.
                Assert.Equal("OK", client.ExecuteQuery("START;temperature"));
                Assert.Equal("1", client.ExecuteQuery("RUNNING?"));
                // Each line gives Temperature then Pressure; only Temperature was started, so
                // DATA? holds the 21.5 and 22.5 values, each after its timestamp.
                device.WriteLine("21.5,1.5");
                device.WriteLine("22.5,2.5");
                // Lines arrive asynchronously, so COUNT? is polled until both are buffered.
                Assert.True(Eventually(() => client.ExecuteQuery("COUNT?") == "2"));
                Assert.Matches(@"^[0-9.]+,21\.5;[0-9.]+,22\.5$", client.ExecuteQuery("DATA?"));
                // DATA? drains the buffer: afterwards the count is 0 and DATA? gives an empty
                // answer.
                Assert.Equal("0", client.ExecuteQuery("COUNT?"));
                Assert.Equal("", client.ExecuteQuery("DATA?"));
                Assert.Equal("OK", client.ExecuteQuery("STOP"));
                Assert.Equal("0", client.ExecuteQuery("RUNNING?"));
                // Left running: the servers' shutdown stops it.
                Assert.Equal("OK", client.ExecuteQuery("START;temperature"));
            }

            using (var device = ConnectDevice(_polledDevicePort))
            using (var client = Connect(_polledPort))
            {
                Assert.Equal("DEV2_Temperature,degC;DEV2_Pressure,bar", client.ExecuteQuery("CHANNELS?"));
                // A DEV2 channel is started by its prefixed name, here in lower case.
                Assert.Equal("OK", client.ExecuteQuery("START;dev2_pressure"));
                // The polling thread starts the plugin on its own, so the device keeps sending.
                var sent = 0;
                Assert.True(Eventually(() =>
                {
                    // With sent starting at 0, the first round writes "1,10" and the next "2,20",
                    // so every Pressure value ends in 0 as the pattern below expects.
                    device.WriteLine($"{++sent},{sent}0");
                    return int.Parse(client.ExecuteQuery("COUNT?")) >= 2;
                }));
                var data = client.ExecuteQuery("DATA?");
                // The pattern needs at least two "timestamp,value" pairs joined by ";".
                Assert.Matches(@"^([0-9.]+,[0-9]+0;)+[0-9.]+,[0-9]+0$", data);
                // InvariantCulture parses the "." decimal point whatever the machine's culture is.
                var timestamp = double.Parse(data.Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);
                // NTP seconds, counted from 1900.
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2208988800;
                // The first timestamp must lie from 10 seconds before now to 1 second after it.
                Assert.InRange(timestamp, now - 10, now + 1);
                Assert.Equal("OK", client.ExecuteQuery("STOP"));
                // STOP is answered before the polling thread ends, so RUNNING? is polled; a second
                // STOP on a stopped acquisition still answers OK.
                Assert.True(Eventually(() => client.ExecuteQuery("RUNNING?") == "0"));
                Assert.Equal("OK", client.ExecuteQuery("STOP"));
                // An unknown command gives an answer that starts with "ERROR;" rather than no
                // answer.
                Assert.StartsWith("ERROR;", client.ExecuteQuery("BOGUS"));
            }

            router.Terminate();
            // Once Terminate returns, the realtime command port refuses at once, while the polled
            // device's listener is only waited for until Refused reports true.
            Assert.Throws<SocketException>(() => new TcpClient("localhost", _realtimePort));
            Assert.True(Eventually(() => Refused(_polledDevicePort)));
        }

        [Fact]
        public void MeasurementBuffer_GivesEveryItemToExactlyOneOfTwoConsumers()
        {
            // The buffer type is looked up by name through reflection and closed over object, with
            // 100 as its constructor argument.
            var type = typeof(Router).Assembly.GetType("UniversalDataRouter.CircularBuffer`1").MakeGenericType(typeof(object));
            var buffer = Activator.CreateInstance(type, 100);
            var enqueue = type.GetMethod("Enqueue");
            var dequeue = type.GetMethod("Dequeue");
            const int count = 20000;
            // Enqueue gives false when the item was not taken, so the producer yields and tries
            // the same item again.
            var producer = Task.Run(() =>
            {
                for (var i = 0; i < count; i++)
                    while (!(bool)enqueue.Invoke(buffer, new object[] { i })) Thread.Yield();
            });
            var taken = new ConcurrentBag<object>();
            // Two consumers take count / 2 = 10000 items each, so together they take exactly every
            // item produced.
            var consumers = Enumerable.Range(0, 2).Select(_ => Task.Run(() =>
            {
                for (var i = 0; i < count / 2; i++) taken.Add(dequeue.Invoke(buffer, null));
            })).ToArray();

            // The 10 second limit makes a deadlock fail the test rather than hang it.
            Assert.True(Task.WaitAll(consumers.Append(producer).ToArray(), 10000));
            // Sorted, the taken items must equal 0 to 19999: none lost, none given twice.
            Assert.Equal(Enumerable.Range(0, count), taken.Cast<int>().OrderBy(i => i));
        }

        [Fact]
        public void Initialize_ReportsUnparsableConfigurations_MissingSettingsAndUnfitPlugins()
        {
            var router = new Router();
            // An unparsable configuration still makes Initialize give true, with the parse problem
            // reported.
            Assert.True(router.Initialize("{", out var problems));
            Assert.Equal(new[] { "Parsing router configuration failed" }, ProblemMessages(problems));

            var port = FreePort();
            // DEV1 names FileProducer, which is not a device plugin, and DEV3 has no entry in the
            // settings file; the expected messages come in the order of the devices.
            Assert.False(router.Initialize(Configuration($"{{ 'Identifier': 'DEV1', 'Plugin': 'FileProducer', 'Port': {port} }}, {{ 'Identifier': 'DEV3', 'Plugin': 'LineDevice', 'Port': {port} }}"), out problems));
            Assert.Equal(new[] { "Wrong plugin interface type", "Create new consumer client plugin instance failed" }, ProblemMessages(problems));

            File.Delete(_settingsFile);
            // Once the settings file is deleted, an empty device list still succeeds, while each
            // of the two listed devices gives one creation failure.
            Assert.True(router.Initialize("{ 'ExternalDevices': [] }", out problems), problems);
            Assert.False(router.Initialize(Configuration(), out problems));
            Assert.Equal(new[] { "Create new consumer client plugin instance failed", "Create new consumer client plugin instance failed" }, ProblemMessages(problems));
        }
    }
}
