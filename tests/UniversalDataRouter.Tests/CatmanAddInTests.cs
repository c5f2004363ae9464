/*
 * The catman RPC add-in as catman calls it, with the stand-in host objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UniversalDataRouter.CatmanAddIns;
using UniversalDataRouter.Entities;
using Xunit;
using static UniversalDataRouter.Tests.TestHelper;

namespace UniversalDataRouter.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests never run alongside
    /// each other or alongside other tests in the "Router" collection; the tests here open RPC
    /// servers on ports and talk to them.
    /// </summary>
    [Collection("Router")]
    public class CatmanAddInTests
    {
        /// <summary>
        /// Records each hook call as one string holding the hook's name and its argument, with a
        /// null file name written as "null". This lets AutoExecute_MapsStagesToHooks check which
        /// hooks ran, in what order and with which argument.
        /// </summary>
        private class RecordingAddIn : CatmanRpcAddIn
        {
            public List<string> Hooks { get; } = new List<string>();

            protected override void BeforeProjectLoad(string projectFilename) => Hooks.Add($"BeforeProjectLoad {projectFilename ?? "null"}");

            protected override void AfterProjectSave(string projectFilename) => Hooks.Add($"AfterProjectSave {projectFilename ?? "null"}");

            protected override void BeforeProjectSaveFileClose(short fileHandle) => Hooks.Add($"BeforeProjectSaveFileClose {fileHandle}");

            protected override void BeforeProjectLoadFileClose(short fileHandle) => Hooks.Add($"BeforeProjectLoadFileClose {fileHandle}");

            protected override void OnStart() => Hooks.Add("OnStart");

            protected override void AfterNewDaqProject() => Hooks.Add("AfterNewDaqProject");
        }

        [Fact]
        public void Run_WithTheShippedFiles_StartsTheRpcServerAndShowsBothLedsYellow()
        {
            var setup = new CatmanHostSetup();
            // UserDir points five directories above the test output directory and then into
            // UniversalDataRouter, where the test expects the add-in to find its shipped files.
            setup.Easy.UserDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../UniversalDataRouter"));
            setup.AddIn.Run();

            // A good start shows no message box and leaves both LED controls yellow; the plain
            // binding test expects the channel configuration LED to turn green only after a client
            // connects.
            Assert.Empty(setup.Easy.MessageBoxes);
            Assert.Equal("001_yellow_ball.ico", setup.Ribbon.ControlIcons["CHANCONFIG_RPC_LED"]);
            Assert.Equal("001_yellow_ball.ico", setup.Ribbon.ControlIcons["VISUAL_RPC_LED"]);
            Assert.StartsWith("UDR RPC ", (string)setup.AddIn.VersionString);
            Assert.Equal(0, setup.AddIn.CanUnload);
            // With the shipped files the server is expected on port 5300, and its IDENTIFICATION
            // answer must equal the add-in's VersionString.
            using (var client = Connect(5300))
            {
                Assert.Equal(setup.AddIn.VersionString, client.ExecuteQuery("IDENTIFICATION"));
            }
        }

        [Theory]
        [InlineData("missing", "Add-in settings file")]
        [InlineData("{ \"IpPort\": ", "Add-in initialization failed")]
        [InlineData("null", "Add-in initialization failed")]
        public void Run_WithoutUsableSettings_ShowsAMessageBoxAndStartsNoServer(string settings, string message)
        {
            var setup = new CatmanHostSetup(settings);
            setup.AddIn.Run();
            Assert.StartsWith(message, Assert.Single(setup.Easy.MessageBoxes));
            // The pause gives any server that was started by mistake time to listen, so that
            // Refused cannot pass only because the check ran too early.
            Thread.Sleep(200);
            Assert.True(Refused(setup.Port));
        }

        [Fact]
        public void PlainObjects_ReachTheSameHostCalls_ThroughLateBinding()
        {
            // With plainBinding the host objects are not of the interop interface types, so the
            // add-in has to reach them through late binding; the test expects the same effects as
            // the typed path.
            var setup = new CatmanHostSetup(plainBinding: true);
            setup.AddIn.Run();
            Assert.Equal("001_yellow_ball.ico", setup.Ribbon.ControlIcons["VISUAL_RPC_LED"]);
            Assert.Equal(ErrorCodes.CATEASY_NO_ERROR, setup.AddIn.InitFlagChannel("AUX2", "REF2", out var index));
            setup.AddIn.SetFlagChannelValue(index, 7);
            setup.AddIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_BEFOREJOBSTART);
            setup.AddIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_AFTERREADBLOCK);
            // After one read block the flag value 7 is expected in the two-value block stored
            // under key 4, the same key the typed test uses for AUX2.
            Assert.Equal(new double[] { 7, 7 }, setup.Daq.Blocks[4]);
            Assert.Equal(1, setup.InOut.Channels[3].SampleRateGroup);
            using (var client = Connect(setup.Port))
            {
                // The LED is expected to change only some time after the client connects, so the
                // icon is checked again and again until it turns green.
                Assert.True(Eventually(() => setup.Ribbon.ControlIcons["CHANCONFIG_RPC_LED"] == "001_green_ball.ico"));
            }
        }

        [Fact]
        public void AutoExecute_MapsStagesToHooks()
        {
            var addIn = new RecordingAddIn();
            addIn.AutoExecute(42);
            addIn.AutoExecute(8);
            addIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_BEFOREPROJECTLOAD, "a.cmp");
            addIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_AFTERPROJECTSAVE, 5);
            addIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_BEFOREPROJECTSAVE_FILECLOSE, (short)3);
            addIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_BEFOREPROJECTLOAD_FILECLOSE);
            addIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_BEFOREPROJECTLOAD_FILECLOSE, (short)4);
            addIn.AutoExecute(33);
            addIn.AutoExecute(41);
            // Tracing the expected list against the calls: 42 and 8 add no entry. The int 5 passed
            // with AfterProjectSave reaches the hook as a null file name. The FILECLOSE stage
            // called without a handle adds no entry. 33 and 41 add OnStart and AfterNewDaqProject
            // in that order.
            Assert.Equal(new[] { "BeforeProjectLoad a.cmp", "AfterProjectSave null", "BeforeProjectSaveFileClose 3", "BeforeProjectLoadFileClose 4", "OnStart", "AfterNewDaqProject" }, addIn.Hooks);
        }

        [Fact]
        public void JobCycle_WritesFlagValuesIntoAuxChannels_AndCountsReadBlocks()
        {
            var setup = new CatmanHostSetup();
            setup.AddIn.Run();
            setup.AddIn.InitFlagChannel("AUX1", "REF1", out var first);
            setup.AddIn.InitFlagChannel("AUX2", "REF2", out var second);
            setup.AddIn.SetFlagChannelValue(first, 3);

            // Only AUX1 has a flag value at this point. So its four-value block under key 2 fills
            // with 3, and AUX2's two-value block under key 4 stays 0 until the flag is set to -1
            // before the second read block.
            setup.AddIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_BEFOREJOBSTART);
            setup.AddIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_AFTERREADBLOCK);
            Assert.Equal(new double[] { 3, 3, 3, 3 }, setup.Daq.Blocks[2]);
            Assert.Equal(new double[] { 0, 0 }, setup.Daq.Blocks[4]);
            setup.AddIn.SetFlagChannelValue(second, -1);
            setup.AddIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_AFTERREADBLOCK);
            Assert.Equal(new double[] { -1, -1 }, setup.Daq.Blocks[4]);
            Assert.Equal(2ul, setup.AddIn.ReadBlockCounter);

            // AFTERALLJOBS ends the job but keeps the read block count at 2. The next
            // BEFOREJOBSTART resets the count to 0 and starts a job again, so InitFlagChannel is
            // then refused with RPCPROC_JOB_NOT_STOPPED.
            setup.AddIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_AFTERALLJOBS);
            Assert.False(setup.AddIn.IsJobStarted);
            Assert.Equal(2ul, setup.AddIn.ReadBlockCounter);
            setup.AddIn.AutoExecute((int)CatmanAutoExecuteStage.EXECMODE_BEFOREJOBSTART);
            Assert.Equal(0ul, setup.AddIn.ReadBlockCounter);
            Assert.Equal(ErrorCodes.RPCPROC_JOB_NOT_STOPPED, setup.AddIn.InitFlagChannel("AUX1", "REF3", out _));
        }
    }
}
