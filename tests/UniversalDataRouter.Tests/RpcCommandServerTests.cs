/*
 * The catman interface model and the RPC command server over loopback, reaching a real
 * CatmanRpcAddIn that Run started with the stand-in host.
 */
using System;
using catmanEASY;
using catmanHost;
using UniversalDataRouter.Entities;
using UniversalDataRouter.Entities.CatmanLateBinding;
using Xunit;
using static UniversalDataRouter.Tests.TestHelper;

namespace UniversalDataRouter.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests never run in
    /// parallel with the others in the "Router" collection.
    /// </summary>
    [Collection("Router")]
    public class RpcCommandServerTests
    {
        [Fact]
        public void CatmanInterfaceModel_KeepsTypedObjects_AndWrapsPlainOnesSoCallsReachThemByName()
        {
            // The setup supplies the host objects, and the checks below read its recorded state,
            // such as channels, blocks and icons, to see what calls through the model reached.
            var setup = new CatmanHostSetup();
            var typed = new CatmanInterfaceModel(new CatApplication());
            var test = new Test();
            typed.SetEasyInterfaces(setup.Easy, setup.InOut, setup.Daq, new Job(), test, new Panel(), new Graph(), setup.Ribbon, new Comm());
            Assert.Same(setup.Easy, typed.Easy);
            Assert.Same(setup.Daq, typed.Daq);

            // Casting to object makes overload resolution pick the object constructor and the
            // object SetEasyInterfaces overload. Through that path, Easy, Daq and Job come back
            // wrapped in late-binding models, while Test is kept as the same instance.
            var plain = new CatmanInterfaceModel((object)new CatApplication());
            plain.SetEasyInterfaces((object)setup.Easy, setup.InOut, setup.Daq, new Job(), test, new Panel(), new Graph(), setup.Ribbon, new Comm());
            Assert.IsType<LateBindingEasyModel>(plain.Easy);
            Assert.IsType<LateBindingDaqModel>(plain.Daq);
            Assert.IsType<LateBindingJobModel>(plain.Job);
            Assert.Same(test, plain.Test);

            // Calls through the wrapped objects reach the setup's host objects by name, so
            // GetUserDir returns the setup's UserDir.
            Assert.Equal(setup.UserDir, ((_clsEasy)plain.Easy).GetUserDir());
            var io = (_clsIO)plain.InOut;
            Assert.Equal(3, io.ChanPos("REF2"));
            // Assigning channel 3, which is REF2 by ChanPos above, to group 2 is read back through
            // the ref argument of ChannelAttribute.
            io.AssignToSampleRateGroup(3, 2);
            object group = 0;
            io.ChannelAttribute(3, eIOChannelAttributes.CHANPROP_SMPLRTGROUP, ref group);
            Assert.Equal(2, group);
            var daq = (_clsDAQ)plain.Daq;
            short size = 0;
            daq.CurrentBlockSize(1, ref size);
            Assert.Equal(4, size);
            Array block = new double[] { 7, 7 };
            // The double array written through the wrapper lands unchanged in the setup's Blocks
            // at key 2.
            daq.SetCurrentBlock(2, 1, 2, ref block);
            Assert.Equal(new double[] { 7, 7 }, setup.Daq.Blocks[2]);
            var ribbon = (_clsRibbon)plain.Ribbon;
            // Only the file name, without its directory, is recorded for the control that icon
            // index 5 is set on.
            ribbon.LoadIcon("x/001_green_ball.ico", 5, eIconContainer.ICONCTNR_FILE);
            ribbon.SetIcon("LED", 5);
            Assert.Equal("001_green_ball.ico", setup.Ribbon.ControlIcons["LED"]);
        }


        [Fact]
        public void FlagChannelRules_OverRpc()
        {
            var setup = new CatmanHostSetup();
            setup.AddIn.Run();
            // Connect retries until the listener that Run started on its own thread accepts the
            // connection.
            using (var client = TestHelper.Connect(setup.Port))
            {
                Assert.StartsWith("UDR RPC ", client.ExecuteQuery("Identification"));
                Assert.Equal("0;1", client.ExecuteQuery("InitFlagChannel;AUX1;REF1"));
                Assert.Equal("0;2", client.ExecuteQuery("initflagchannel;AUX2;REF2"));
                Assert.Equal("2", client.ExecuteQuery("FlagChannelCount"));
                // The aux channel joins the reference channel's sample rate group.
                Assert.Equal(0, setup.InOut.Channels[1].SampleRateGroup);

                Assert.Equal("0", client.ExecuteQuery("SetFlagChannelValue;1;5"));
                // Only indices 1 and 2 exist, so both 3 and 0 are rejected with -6.
                Assert.Equal("-6", client.ExecuteQuery("SetFlagChannelValue;3;1"));
                Assert.Equal("-6", client.ExecuteQuery("SetFlagChannelValue;0;1"));
                // The last field is the value 5 set above.
                Assert.Equal("0;AUX1;2;REF1;1;0;5", client.ExecuteQuery("GetFlagChannelInfo;1"));
                // An unknown index still returns all seven fields, with empty names and zeros.
                Assert.Equal("-6;;0;;0;0;0", client.ExecuteQuery("GetFlagChannelInfo;9"));

                // Redefinition keeps the index and resets the value.
                Assert.Equal("0;1", client.ExecuteQuery("InitFlagChannel;AUX1;REF3"));
                // The reference name changes to REF3, and the value falls from 5 to 0.
                Assert.Equal("0;AUX1;2;REF3;5;0;0", client.ExecuteQuery("GetFlagChannelInfo;1"));

                // An unknown aux channel name fails with index 0.
                Assert.Equal($"{ErrorCodes.CATEASY_CHANNELNAME_NOT_FOUND};0", client.ExecuteQuery("InitFlagChannel;NOPE;REF1"));
                // Factor 1 fits group 0 only; REF2 is in group 1.
                setup.InOut.Channels.Add(new HostChannel { Name = "AUX3", OversampleFactor = 1 });
                Assert.Equal($"{ErrorCodes.CATEASY_PROPERTY_NOT_SUPPORTED};0", client.ExecuteQuery("InitFlagChannel;AUX3;REF2"));

                // After the before-job-start stage, the job counts as started. From then on,
                // defining a flag channel is refused, but setting the value of an existing one
                // still succeeds.
                setup.AddIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_BEFOREJOBSTART);
                Assert.Equal("1", client.ExecuteQuery("IsJobStarted"));
                Assert.Equal($"{ErrorCodes.RPCPROC_JOB_NOT_STOPPED};0", client.ExecuteQuery("InitFlagChannel;AUX3;REF1"));
                Assert.Equal("0", client.ExecuteQuery("SetFlagChannelValue;2;3"));
                setup.AddIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_AFTERALLJOBS);
                // AUX3 gets index 3, so the two failed attempts above used up no index.
                Assert.Equal("0;3", client.ExecuteQuery("InitFlagChannel;AUX3;REF1"));
            }
        }

        [Fact]
        public void LedsFollowTheClient_AndUnknownCommandsLeaveTheConnectionUsable()
        {
            var setup = new CatmanHostSetup();
            setup.AddIn.Run();
            // Before any client connects, both LEDs show the yellow icon.
            Assert.Equal("001_yellow_ball.ico", setup.Ribbon.ControlIcons["CHANCONFIG_RPC_LED"]);
            using (var client = TestHelper.Connect(setup.Port))
            {
                // The LEDs change on the server's own thread, so the check polls until both are
                // green.
                Assert.True(Eventually(() => setup.Ribbon.ControlIcons["CHANCONFIG_RPC_LED"] == "001_green_ball.ico" && setup.Ribbon.ControlIcons["VISUAL_RPC_LED"] == "001_green_ball.ico"));
                // An unknown command and a non-numeric index both give an ERROR reply, and the
                // query after them shows the connection still answers.
                Assert.StartsWith("ERROR;", client.ExecuteQuery("Bogus;1"));
                Assert.StartsWith("ERROR;", client.ExecuteQuery("SetFlagChannelValue;x;1"));
                Assert.Equal("0", client.ExecuteQuery("ReadBlockCounter"));
                client.Disconnect();
            }
            // After the client disconnects, both LEDs return to yellow.
            Assert.True(Eventually(() => setup.Ribbon.ControlIcons["CHANCONFIG_RPC_LED"] == "001_yellow_ball.ico" && setup.Ribbon.ControlIcons["VISUAL_RPC_LED"] == "001_yellow_ball.ico"));
        }
    }
}
