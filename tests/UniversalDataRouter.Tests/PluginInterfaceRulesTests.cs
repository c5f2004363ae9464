/*
 * Rules of the plugin interface that need no plugin: event parsing, payload formats, the choice of
 * a topic's template, the time conversions and stopping a realtime receiver.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using UniversalDataRouter.Plugin.Interface;
using UniversalDataRouter.Plugin.Interface.Entities;
using UniversalDataRouter.Plugin.Interface.Entities.Data;
using UniversalDataRouter.Plugin.Interface.Entities.Enums;
using UniversalDataRouter.Plugin.Interface.Entities.TopicPayload;
using UniversalDataRouter.Plugin.Interface.Interfaces;
using Xunit;
using static UniversalDataRouter.Tests.TestHelper;

namespace UniversalDataRouter.Tests
{
    /// <summary>
    /// Each test builds the interface's models directly and runs their rules without loading any
    /// plugin.
    /// </summary>
    public class PluginInterfaceRulesTests
    {
        private static (EventInfoModel, List<IPluginProblem>) ParseEvent(string json)
        {
            // The model gets an empty plugin list, so any PluginControl event names an unknown
            // plugin.
            var model = new EventInfoModel(new List<IClientPlugin>());
            var problems = new List<IPluginProblem>();
            model.DeserializeFromJson(json, problems);
            return (model, problems);
        }

        [Theory]
        [InlineData("{\"StartPublishing\":{}}", EventType.StartPublishing)]
        [InlineData("{\"StopPublishing\":{}}", EventType.StopPublishing)]
        public void EventInfo_PublishingEvents(string json, EventType type)
        {
            var (model, problems) = ParseEvent(json);
            Assert.True(model.IsOk);
            Assert.Equal(type, model.Type);
            Assert.Empty(problems);
        }

        [Theory]
        [InlineData("{\"startpublishing\":{}}", "Invalid event info type detected")]
        [InlineData("no quotes", "Invalid event info type detected")]
        [InlineData("{\"PluginControl\":{\"Unknown\":{\"Rate\":5}}}", "Invalid json plugin control object detected")]
        public void EventInfo_UnknownTypesAndPlugins_AreProblems(string json, string message)
        {
            var (model, problems) = ParseEvent(json);
            Assert.False(model.IsOk);
            Assert.Contains(problems, p => p.Message == message);
        }

        /// <summary>
        /// NumberOfSamples is set to the length of the samples array, so the two always agree.
        /// </summary>
        private static TopicDataItemModel Item(string name, params double[] samples) =>
            new TopicDataItemModel { Name = name, Unit = "V", Samples = samples, NumberOfSamples = samples.Length };

        [Fact]
        public void PayloadTemplate_Formats()
        {
            var items = new List<TopicDataItemModel> { Item("T", 1, 2), Item("P", 3) };
            // The OnOff flags are read as 1 for true and 0 for false; the Arguments fill {0}, {1}
            // and {2} in Format, and ArrayConfig formats the Samples array.
            var custom = JsonConvert.DeserializeObject<PayloadTemplate>(
                "{\"Id\":1,\"IgnoreMainTopicOnOff\":1,\"CreateChannelTopicsOnOff\":0,\"Configuration\":{\"BeginSequence\":\"[\",\"EndSequence\":\"]\",\"Separator\":\";\",\"ValueFormat\":\"F2\"," +
                "\"ChannelData\":{\"Format\":\"{0}={1}|{2}\",\"Arguments\":[\"Name\",\"SamplesAverage\",\"Samples\"],\"ArrayConfig\":{\"BeginSequence\":\"(\",\"EndSequence\":\")\",\"Separator\":\" \"}}}}");

            Assert.True(custom.IsIgnoreMainTopic);
            Assert.False(custom.IsCreateChannelTopics);
            // Worked through: T's samples 1 and 2 average 1.5, shown with F2 as "1.50", and the
            // array becomes "(1.00 2.00)"; the channels are joined by ";" inside "[" and "]".
            Assert.Equal("[T=1.50|(1.00 2.00);P=3.00|(3.00)]", custom.GetFormattedTopicPayload(items));
            // The single-item overload wraps one channel in the same begin and end sequences.
            Assert.Equal("[P=3.00|(3.00)]", custom.GetFormattedTopicPayload(items[1]));
            // BlockAverageToString joins the channel averages with "," and does not use the custom
            // ValueFormat: 1.5 and 3 give "1.5,3".
            Assert.Equal("1.5,3", new PayloadTemplate(PayloadType.BlockAverageToString).GetFormattedTopicPayload(items));
            // Json gives exactly Newtonsoft's serialization of the item list.
            Assert.Equal(JsonConvert.SerializeObject(items), new PayloadTemplate(PayloadType.Json).GetFormattedTopicPayload(items));
        }

        [Theory]
        [InlineData(PayloadType.Json, 0, true)]
        [InlineData(PayloadType.BlockAverageToString, 0, true)]
        [InlineData(PayloadType.Custom, 7, true)]
        [InlineData(PayloadType.Custom, 0, true)]
        [InlineData(PayloadType.Custom, 8, false)]
        [InlineData(PayloadType.Avro, 0, false)]
        public void Topic_ChoosesItsTemplate(PayloadType format, int templateId, bool supported)
        {
            var custom = new PayloadTemplate { Id = 7 };
            var settings = new SettingsModel<TopicModel> { PayloadTemplates = new List<PayloadTemplate> { custom } };
            var topic = new TopicModel { PayloadFormat = format, PayloadTemplateId = templateId };
            // Initialize picks the topic's template from the settings' template list.
            topic.Initialize(settings);

            Assert.Equal(supported, topic.IsPayloadFormatSupported);
            if (format == PayloadType.Custom && templateId == 7) Assert.Same(custom, topic.PayloadTemplate);
            if (!supported) Assert.Null(topic.PayloadTemplate);
            else Assert.NotNull(topic.PayloadTemplate);
        }

        [Fact]
        public void TimeConversions()
        {
            // 1500000000 ns is 1 s plus 0.5 s, and half a second as an NTP fraction is 2^31 =
            // 2147483648.
            var fromNanoseconds = new NtpTimeStamp(1500000000UL);
            Assert.Equal(1u, fromNanoseconds.Seconds);
            Assert.Equal(2147483648u, fromNanoseconds.NtpFractions);
            Assert.Equal(500000000u, fromNanoseconds.NanosecondFractions);
            // Nanoseconds near the present (1700000000999999999) still fit: the seconds field
            // gives 1700000000 and leaves the fraction out.
            Assert.Equal(1700000000u, new NtpTimeStamp(1700000000999999999UL).Seconds);
            // 2.25 s gives 2 seconds and 0.25 × 2^32 = 1073741824 fractions, and prints back as
            // "2.25".
            var fromDouble = new NtpTimeStamp(2.25);
            Assert.Equal(2u, fromDouble.Seconds);
            Assert.Equal(1073741824u, fromDouble.NtpFractions);
            Assert.Equal("2.25", fromDouble.ToString(CultureInfo.InvariantCulture));

            // NTP seconds count from 1900.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 + 2208988800;
            // The present NTP time must lie within 1 second of the clock value above.
            Assert.InRange(TimeStamp.GetNtpTimeStampUtcNow().AsDouble, now - 1, now + 1);

            // A tick is 100 ns, so 1.5 s is 15000000 ticks.
            Assert.Equal(15000000, Helper.TimeAsTicks(1.5));
            // The two epoch helpers add the seconds to 1970-01-01 and to 2000-01-01 UTC and give
            // the result as absolute DateTime ticks.
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc).Ticks, Helper.TimeSince1970AsTicks(1));
            Assert.Equal(new DateTime(2000, 1, 1, 0, 0, 0, 500, DateTimeKind.Utc).Ticks, Helper.TimeSince2000AsTicks(0.5));
        }

        /// <summary>
        /// The read loop throws at once, so the receiver's task ends by itself before Stop is
        /// called.
        /// </summary>
        private class FailingReceiver : RealtimeConsumerBase<ExternalDeviceChannelSettingsModel<ChannelMappingModel>, ChannelMappingModel>
        {
            protected override void ReadRealtimeDataMeasurements(CancellationToken cancellationToken) => throw new IOException("Device gone");

            public bool StopAfterTheReadLoopFailed(List<IPluginProblem> problems)
            {
                // Start succeeds even though its read loop fails right after it.
                Assert.True(StartRealtimeReceiver("device", problems, null));
                // Waiting until IsRealtimeRunning is false makes sure the loop has ended before
                // stopping.
                Assert.True(Eventually(() => !IsRealtimeRunning));
                return StopRealtimeReceiver("device", problems, null);
            }
        }

        [Fact]
        public void RealtimeReceiver_StopsWithoutProblems_AfterItsReadLoopFailed()
        {
            var problems = new List<IPluginProblem>();
            // Stopping a receiver whose loop has already failed must give true and add no problem.
            Assert.True(new FailingReceiver().StopAfterTheReadLoopFailed(problems));
            Assert.Empty(problems);
        }
    }
}
