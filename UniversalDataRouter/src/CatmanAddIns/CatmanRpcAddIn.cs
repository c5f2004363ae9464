/*
 * Implements the RPC add-in. Its Initialize builds two ribbon LEDs, shows them yellow, parses the
 * JSON settings and starts an RpcCommandServer on the configured port with this add-in as a
 * target. Remote commands then call InitFlagChannel, SetFlagChannelValue and GetFlagChannelInfo,
 * while catman calls BeforeJobStart, AfterReadBlock and AfterAllJobs on its own schedule. Both
 * sides share the list of flag channels, and every access to it holds _flagChannelsLock. On each
 * read block of a job, every flag's current value is written into its auxiliary channel, once per
 * sample the reference channel has in that block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using catmanEASY;
using log4net;
using UniversalDataRouter.Entities;
using UniversalDataRouter.Interfaces;
using UniversalDataRouter.Servers;

namespace UniversalDataRouter.CatmanAddIns
{
    public class CatmanRpcAddIn : CatmanAddInBase, ICatmanRpcAddIn
    {
        private const string UDR_ADD_IN_NAME = "RPC";
        private const string ADD_IN_NAME = "CatmanRpc";
        private const string SETTINGS_DIRECTORY = "RPC";
        private const string SETTINGS_FILE = "CatmanRpcDefaultSettings.json";
        /// <summary>
        /// Icon files loaded from LedImagesDirectory by InitRibbon.
        /// </summary>
        private const string RED_BALL_ICON = "001_red_ball.ico";
        private const string YELLOW_BALL_ICON = "001_yellow_ball.ico";
        private const string GREEN_BALL_ICON = "001_green_ball.ico";
        /// <summary>
        /// Numeric ids under which the three icons are registered with the ribbon; SetIcon uses
        /// them to switch a LED.
        /// </summary>
        private const int LEDID_RED = 20100;
        private const int LEDID_YELLOW = 20101;
        private const int LEDID_GREEN = 20102;
        /// <summary>
        /// There are two groups, one on the configuration system tab and one on the visualization
        /// tab, each holding one LED control, so the connection state is visible on both tabs.
        /// </summary>
        private const string CHANCONFIG_GROUP_NAME = "CHANCONFIG_RPC";
        private const string VISUAL_GROUP_NAME = "VISUAL_RPC";
        private const string GROUP_CAPTION = "RPC";
        private const string CHANCONFIG_LED_NAME = "CHANCONFIG_RPC_LED";
        private const string VISUAL_LED_NAME = "VISUAL_RPC_LED";
        private const string CONNECTED_LED_CAPTION = "Client connected";
        private const string CONNECTED_LED_TOOLTIP = "Connection";

        /// <summary>
        /// Flag channels in order of first definition. A channel's 1-based position in this list is
        /// the index handed to RPC clients, and entries are never removed, so indices stay valid.
        /// </summary>
        private readonly List<FlagChannel> _flagChannels = new List<FlagChannel>();
        /// <summary>
        /// Guards _flagChannels between RPC calls and catman's stage callbacks.
        /// </summary>
        private readonly object _flagChannelsLock = new object();

        // for type, name and version see AddInBase

        //------------------------------------------------------------------------
        public string Identification => VersionString.ToString();

        //------------------------------------------------------------------------
        public bool IsJobStarted { get; private set; }

        //------------------------------------------------------------------------
        public ulong ReadBlockCounter { get; private set; }

        //------------------------------------------------------------------------
        public int FlagChannelCount
        {
            get
            {
                // The count is taken under the lock because RPC calls may append entries
                // concurrently.
                lock (_flagChannelsLock)
                {
                    return _flagChannels.Count;
                }
            }
        }

        //------------------------------------------------------------------------
        protected override string AddInName => ADD_IN_NAME;
        protected override string SettingsDirectory => SETTINGS_DIRECTORY;
        protected override string SettingsFile => SETTINGS_FILE;
        protected override string UdrAddInName => UDR_ADD_IN_NAME;

        //------------------------------------------------------------------------
        public CatmanRpcAddIn() =>
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        //------------------------------------------------------------------------
        public void ShowConnectionState(bool isConnected)
        {
            // Both LEDs always get the same icon. A message bar entry is added on every call, even
            // when the state has not changed.
            if (isConnected)
            {
                ((_clsRibbon)_catmanInterface.Ribbon).SetIcon(CHANCONFIG_LED_NAME, LEDID_GREEN);
                ((_clsRibbon)_catmanInterface.Ribbon).SetIcon(VISUAL_LED_NAME, LEDID_GREEN);
                ((_clsRibbon)_catmanInterface.Ribbon).AddMessageBarMessage("Info", "RPC client connected", 1);
            }
            else
            {
                ((_clsRibbon)_catmanInterface.Ribbon).SetIcon(CHANCONFIG_LED_NAME, LEDID_YELLOW);
                ((_clsRibbon)_catmanInterface.Ribbon).SetIcon(VISUAL_LED_NAME, LEDID_YELLOW);
                ((_clsRibbon)_catmanInterface.Ribbon).AddMessageBarMessage("Info", "RPC client disconnected", 1);
            }
        }

        //------------------------------------------------------------------------
        public int InitFlagChannel(string auxChannelName, string refChannelName, out int flagChannelIndex)
        {
            lock (_flagChannelsLock)
            {
                // Definitions are refused from BeforeJobStart until AfterAllJobs; the check is
                // made under the lock that BeforeJobStart sets the flag under. The out index is 0
                // on every error return.
                if (IsJobStarted)
                {
                    flagChannelIndex = 0;
                    return ErrorCodes.RPCPROC_JOB_NOT_STOPPED;
                }

                // A position of 0 from ChanPos is treated as a channel that does not exist.
                var auxChannelPos = ((_clsIO)_catmanInterface.InOut).ChanPos(auxChannelName);
                var refChannelPos = ((_clsIO)_catmanInterface.InOut).ChanPos(refChannelName);
                if (auxChannelPos == 0 || refChannelPos == 0)
                {
                    flagChannelIndex = 0;
                    return ErrorCodes.CATEASY_CHANNELNAME_NOT_FOUND;
                }
                // The aux channel is moved into the reference channel's sample rate group.
                // AfterReadBlock sizes the aux data from the reference channel's block, and this
                // keeps both channels in that same group.
                object sampleRateGroupObject = 0;
                ((_clsIO)_catmanInterface.InOut).ChannelAttribute(refChannelPos, eIOChannelAttributes.CHANPROP_SMPLRTGROUP, ref sampleRateGroupObject);
                var sampleRateGroup = Convert.ToInt32(sampleRateGroupObject);
                ((_clsIO)_catmanInterface.InOut).AssignToSampleRateGroup(auxChannelPos, (short)sampleRateGroup);

                object oversampleFactorObject = 0;
                ((_clsIO)_catmanInterface.InOut).ChannelAttribute(auxChannelPos, eIOChannelAttributes.CHANPROP_OVSMPLFACT, ref oversampleFactorObject);
                var oversampleFactor = Convert.ToInt32(oversampleFactorObject);
                // The oversample factor must fit the group. Factor 1 is accepted only with group
                // 0, 2 only with group 1 and 3 only with group 2, while 0, 4 and 5 are always
                // refused. For example, factor 2 with group 1 passes, but factor 2 with group 0
                // returns CATEASY_PROPERTY_NOT_SUPPORTED.
                if (oversampleFactor == 0 || (oversampleFactor == 1 && sampleRateGroup != 0) || (oversampleFactor == 2 && sampleRateGroup != 1) || (oversampleFactor == 3 && sampleRateGroup != 2) || oversampleFactor == 4 || oversampleFactor == 5)
                {
                    flagChannelIndex = 0;
                    return ErrorCodes.CATEASY_PROPERTY_NOT_SUPPORTED;
                }

                // Redefining an existing aux channel keeps its index and its stored aux position.
                // It replaces the reference channel and group and resets the flag value to 0.
                for (var i = 0; i < _flagChannels.Count; ++i)
                {
                    if (_flagChannels[i].AuxChannelName == auxChannelName)
                    {
                        _flagChannels[i].UpdateReferenceChannel(refChannelName, refChannelPos, sampleRateGroup);
                        flagChannelIndex = i + 1;
                        return ErrorCodes.CATEASY_NO_ERROR;
                    }
                }

                // New channels are appended, so the first gets index 1 and the second index 2.
                _flagChannels.Add(new FlagChannel(auxChannelName, auxChannelPos, refChannelName, refChannelPos, sampleRateGroup));
                flagChannelIndex = _flagChannels.Count;
                return ErrorCodes.CATEASY_NO_ERROR;
            }
        }

        //------------------------------------------------------------------------
        public int SetFlagChannelValue(int flagChannelIndex, int flagChannelValue)
        {
            lock (_flagChannelsLock)
            {
                // Valid indices run from 1 to Count; anything else returns -6 and changes nothing.
                // Values are accepted while a job runs, and the next AfterReadBlock writes them
                // out.
                if (flagChannelIndex < 1 || flagChannelIndex > _flagChannels.Count)
                {
                    return -6;
                }
                // Converts the client's 1-based index to the list's 0-based position.
                --flagChannelIndex;
                _flagChannels[flagChannelIndex].FlagValue = flagChannelValue;
                return ErrorCodes.CATEASY_NO_ERROR;
            }
        }

        //------------------------------------------------------------------------
        public int GetFlagChannelInfo(int flagChannelIndex, out string auxChannelName, out int auxChannelPos, out string refChannelName, out int refChannelPos, out int sampleRateGroup, out int flagValue)
        {
            lock (_flagChannelsLock)
            {
                // Uses the same range rule as SetFlagChannelValue; on failure all outputs are set
                // to empty strings or zeros.
                if (flagChannelIndex < 1 || flagChannelIndex > _flagChannels.Count)
                {
                    auxChannelName = string.Empty;
                    auxChannelPos = 0;
                    refChannelName = string.Empty;
                    refChannelPos = 0;
                    sampleRateGroup = 0;
                    flagValue = 0;
                    return -6;
                }
                --flagChannelIndex;
                auxChannelName = _flagChannels[flagChannelIndex].AuxChannelName;
                auxChannelPos = _flagChannels[flagChannelIndex].AuxChannelPos;
                refChannelName = _flagChannels[flagChannelIndex].RefChannelName;
                refChannelPos = _flagChannels[flagChannelIndex].RefChannelPos;
                sampleRateGroup = _flagChannels[flagChannelIndex].SampleRateGroup;
                flagValue = _flagChannels[flagChannelIndex].FlagValue;
                return ErrorCodes.CATEASY_NO_ERROR;
            }
        }

        //------------------------------------------------------------------------
        protected override bool Initialize(string jsonSettings)
        {
            // The ribbon and the yellow LED are set up before the settings are parsed, so they
            // appear even when parsing fails.
            InitRibbon();
            ShowConnectionState(false);

            CatmanRpcSettingsModel settings;
            try
            {
                // Invalid JSON is logged and treated like a null result; a JSON null also yields
                // null and makes Initialize return false.
                settings = JsonConvert.DeserializeObject<CatmanRpcSettingsModel>(jsonSettings);
            }
            catch (Exception e)
            {
                var message = "Parsing add-in settings failed";
                _log.Error(message, e);
                settings = null;
            }
            if (settings == null)
            {
                return false;
            }
            // The server is started without keeping a reference here; its port comes from IpPort
            // in the settings.
            new RpcCommandServer(settings.IpPort, _catmanInterface, this).Start();
            return true;
        }

        //------------------------------------------------------------------------
        protected override void BeforeJobStart()
        {
            // Marks the job as running, which blocks InitFlagChannel, and restarts the block count
            // for this job.
            ReadBlockCounter = 0;

            lock (_flagChannelsLock)
            {
                IsJobStarted = true;
                for (var i = 0; i < _flagChannels.Count; ++i)
                {
                    var flagChannel = _flagChannels[i];
                    _log.Info($"FlagChannelIndex: {i}, AuxChannelName: {flagChannel.AuxChannelName}, AuxChannelPos: {flagChannel.AuxChannelPos}, RefChannelName: {flagChannel.RefChannelName}, RefChannelPos: {flagChannel.RefChannelPos}," +
                        $" SampleRateGroup: {flagChannel.SampleRateGroup}, Value: {flagChannel.FlagValue}");
                }
            }
        }

        //------------------------------------------------------------------------
        protected override void AfterReadBlock()
        {
            // Counts every read block of the job, even when no flag channels are defined.
            ++ReadBlockCounter;
            lock (_flagChannelsLock)
            {
                for (var i = 0; i < _flagChannels.Count; ++i)
                {
                    var flagChannel = _flagChannels[i];
                    // The reference channel's current block size decides how many samples the aux
                    // channel receives. For example, 100 samples with flag value 3 give 100
                    // entries of 3.0, written from position 1.
                    short currentBlockSize = 0;
                    ((_clsDAQ)_catmanInterface.Daq).CurrentBlockSize(flagChannel.RefChannelPos, ref currentBlockSize);
                    var currentBlockData = new double[currentBlockSize];
                    for (var j = 0; j < currentBlockSize; ++j)
                    {
                        currentBlockData[j] = flagChannel.FlagValue;
                    }
                    // SetCurrentBlock takes a ref Array, so the double array is passed through an
                    // Array variable.
                    Array currentBlockArray = currentBlockData;
                    ((_clsDAQ)_catmanInterface.Daq).SetCurrentBlock(flagChannel.AuxChannelPos, 1, currentBlockSize, ref currentBlockArray);
                }
            }
        }

        //------------------------------------------------------------------------
        protected override void AfterAllJobs()
        {
            // Clears the job flag so InitFlagChannel is accepted again; ReadBlockCounter keeps its
            // last value until the next BeforeJobStart.
            IsJobStarted = false;

            lock (_flagChannelsLock)
            {
                for (var i = 0; i < _flagChannels.Count; ++i)
                {
                    var flagChannel = _flagChannels[i];
                    _log.Info($"FlagChannelIndex: {i}, SampleRateGroup: {flagChannel.SampleRateGroup}, Value: {flagChannel.FlagValue}");
                }
            }
        }

        //------------------------------------------------------------------------
        /// <summary>
        /// Initialize LED.
        /// </summary>
        private void InitRibbon()
        {
            // A missing directory is reported in the log and a message box, but the icon loads
            // below are still attempted from it.
            if (!Directory.Exists(LedImagesDirectory))
            {
                var message = $"LED images directory \"{LedImagesDirectory}\" not found";
                _log.Error(message);
                ((_clsEasy)_catmanInterface.Easy).MessageBox(message, AddInName, eMsgTypes.MSGICON_ERROR, eButtonTypes.BUTTON_OK, 1, 0);
            }
            ((_clsRibbon)_catmanInterface.Ribbon).LoadIcon(Path.Combine(LedImagesDirectory, RED_BALL_ICON), LEDID_RED, eIconContainer.ICONCTNR_FILE);
            ((_clsRibbon)_catmanInterface.Ribbon).LoadIcon(Path.Combine(LedImagesDirectory, YELLOW_BALL_ICON), LEDID_YELLOW, eIconContainer.ICONCTNR_FILE);
            ((_clsRibbon)_catmanInterface.Ribbon).LoadIcon(Path.Combine(LedImagesDirectory, GREEN_BALL_ICON), LEDID_GREEN, eIconContainer.ICONCTNR_FILE);

            ((_clsRibbon)_catmanInterface.Ribbon).AddGroupToSystemTab(eSysTabs.SYST_CONFIG, CHANCONFIG_GROUP_NAME, GROUP_CAPTION);
            ((_clsRibbon)_catmanInterface.Ribbon).AddControl(CHANCONFIG_GROUP_NAME, CHANCONFIG_LED_NAME, CONNECTED_LED_CAPTION, eCallerTypes.CCALLER_COMMAND, "", 0, null,
                YELLOW_BALL_ICON, eControlTypes.CTID_BUTTON, eControlStyles.CSTY_ICON_VTEXT, CONNECTED_LED_TOOLTIP);
            ((_clsRibbon)_catmanInterface.Ribbon).AddGroupToSystemTab(eSysTabs.SYST_VISUAL, VISUAL_GROUP_NAME, GROUP_CAPTION);
            ((_clsRibbon)_catmanInterface.Ribbon).AddControl(VISUAL_GROUP_NAME, VISUAL_LED_NAME, CONNECTED_LED_CAPTION, eCallerTypes.CCALLER_COMMAND, "", 0, null,
                YELLOW_BALL_ICON, eControlTypes.CTID_BUTTON, eControlStyles.CSTY_ICON_VTEXT, CONNECTED_LED_TOOLTIP);

            ((_clsRibbon)_catmanInterface.Ribbon).Refresh();
        }

        //------------------------------------------------------------------------
        private class FlagChannel
        {
            //----------------------------------------------------------------
            public string AuxChannelName { get; }
            /// <summary>
            /// The reference channel data can change through UpdateReferenceChannel, while the aux
            /// channel name and position are fixed for the entry's life.
            /// </summary>
            public string RefChannelName { get; private set; }
            public int AuxChannelPos { get; }
            public int RefChannelPos { get; private set; }
            public int SampleRateGroup { get; private set; }
            /// <summary>
            /// Written by SetFlagChannelValue and read on every AfterReadBlock. It starts at 0 and
            /// returns to 0 whenever the reference channel is redefined.
            /// </summary>
            public int FlagValue { get; set; }

            //----------------------------------------------------------------
            public FlagChannel(string auxChannelName, int auxChannelPos, string refChannelName, int refChannelPos, int sampleRateGroup)
            {
                AuxChannelName = auxChannelName;
                RefChannelName = refChannelName;
                AuxChannelPos = auxChannelPos;
                RefChannelPos = refChannelPos;
                SampleRateGroup = sampleRateGroup;
                FlagValue = 0;
            }

            //----------------------------------------------------------------
            public void UpdateReferenceChannel(string refChannelName, int refChannelPos, int sampleRateGroup)
            {
                RefChannelName = refChannelName;
                RefChannelPos = refChannelPos;
                SampleRateGroup = sampleRateGroup;
                FlagValue = 0;
            }
        }

    }
}
