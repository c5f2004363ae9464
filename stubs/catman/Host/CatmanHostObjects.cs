/*
 * Stand-in for the catman acquisition host's objects, which cannot be had here: one plain class
 * per host interface. They keep what catman keeps (the user directory, the IO channel table, the
 * DAQ block sizes, the ribbon's icons and LED controls) and print to standard output what catman
 * would show: message boxes, the icon a LED control is set to, message bar messages and the blocks
 * written with SetCurrentBlock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using catman_AP;
using catmanEASY;

namespace catmanHost
{
    /// <summary>
    /// The host's application object.
    /// </summary>
    public class CatApplication : catInterface
    {
    }

    public class Easy : clsEasy
    {
        public Easy(string userDir)
        {
            UserDir = userDir;
        }

        public string UserDir { get; set; }

        public List<string> MessageBoxes { get; } = new List<string>();

        public string GetUserDir() => UserDir;

        public int MessageBox(string Msg, string Title, eMsgTypes MsgType, eButtonTypes ButtonStyle, short NonModal = 0, int Timeout = 0)
        {
            MessageBoxes.Add(Msg);
            Console.WriteLine($"[catman message box, {Title}] {Msg}");
            return 1;
        }
    }

    /// <summary>
    /// One channel of the IO channel table; its position is its place in the table, counted from 1.
    /// </summary>
    public class HostChannel
    {
        public string Name { get; set; }

        public int SampleRateGroup { get; set; }

        public int OversampleFactor { get; set; }
    }

    public class InOut : clsIO
    {
        public List<HostChannel> Channels { get; } = new List<HostChannel>();

        public int ChanPos(string channelName) => Channels.FindIndex(channel => channel.Name == channelName) + 1;

        public int ChannelAttribute(object channel, eIOChannelAttributes attribType, ref object attrib)
        {
            var hostChannel = Channels[Convert.ToInt32(channel) - 1];
            attrib = attribType == eIOChannelAttributes.CHANPROP_SMPLRTGROUP ? hostChannel.SampleRateGroup : hostChannel.OversampleFactor;
            return 0;
        }

        public int AssignToSampleRateGroup(object channel, short srGroup)
        {
            Channels[Convert.ToInt32(channel) - 1].SampleRateGroup = srGroup;
            return 0;
        }
    }

    public class Daq : clsDAQ
    {
        /// <summary>
        /// Current block size by channel position; unknown channels have none.
        /// </summary>
        public Dictionary<int, short> BlockSizes { get; } = new Dictionary<int, short>();

        /// <summary>
        /// The last block written to each channel position.
        /// </summary>
        public ConcurrentDictionary<int, double[]> Blocks { get; } = new ConcurrentDictionary<int, double[]>();

        public int CurrentBlockSize(object channel, ref short size)
        {
            BlockSizes.TryGetValue(Convert.ToInt32(channel), out size);
            return 0;
        }

        public int SetCurrentBlock(object channel, int start, int count, ref Array data)
        {
            var values = data.Cast<object>().Take(count).Select(Convert.ToDouble).ToArray();
            Blocks[Convert.ToInt32(channel)] = values;
            Console.WriteLine($"[catman block] channel {channel} from {start}, {count} values: {string.Join(" ", values)}");
            return 0;
        }
    }

    public class Ribbon : clsRibbon
    {
        private readonly ConcurrentDictionary<int, string> _icons = new ConcurrentDictionary<int, string>();

        /// <summary>
        /// The icon file name each control shows.
        /// </summary>
        public ConcurrentDictionary<string, string> ControlIcons { get; } = new ConcurrentDictionary<string, string>();

        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

        public int LoadIcon(string FileName, int IconID, eIconContainer Container = eIconContainer.creICContext1)
        {
            _icons[IconID] = Path.GetFileName(FileName);
            return File.Exists(FileName) ? 0 : -1;
        }

        public int SetIcon(string ControlName, int NewIconID)
        {
            ControlIcons[ControlName] = _icons[NewIconID];
            Console.WriteLine($"[catman LED] {ControlName}: {_icons[NewIconID]}");
            return 0;
        }

        public int AddGroupToSystemTab(eSysTabs ParentTab, string GroupName, string Caption) => 0;

        public int AddControl(string ParentGroupName, string ControlName, string Caption, eCallerTypes CallerType, string MethodName, short IsDropdown = 0, string ParentControlName = null, string IconFile = null, eControlTypes ControlType = eControlTypes.ctButton, eControlStyles ControlStyle = eControlStyles.cstText, string ToolTip = null)
        {
            ControlIcons[ControlName] = IconFile;
            return 0;
        }

        public void Refresh()
        {
        }

        public int AddMessageBarMessage(string MsgBold, string MsgPlain, int IconID)
        {
            Messages.Enqueue(MsgPlain);
            Console.WriteLine($"[catman message bar] {MsgBold}: {MsgPlain}");
            return 0;
        }
    }

    public class Job : clsJob
    {
    }

    public class Test : clsTest
    {
    }

    public class Panel : clsPanel
    {
    }

    public class Graph : clsGraph
    {
    }

    public class Comm : clsComm
    {
    }
}
