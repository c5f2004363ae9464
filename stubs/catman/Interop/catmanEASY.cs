/*
 * Stand-in for the catman host's COM interop types in catmanEASY, which cannot be had here: the
 * object interfaces with the members the add-in and its LateBinding*Model classes call, their
 * coclass interfaces, and the enums with the members the files name. Enum values are this
 * stand-in's own.
 */
using System;

namespace catmanEASY
{
    public interface _clsEasy
    {
        string GetUserDir();

        int MessageBox(string Msg, string Title, eMsgTypes MsgType, eButtonTypes ButtonStyle, short NonModal = 0, int Timeout = 0);
    }

    public interface _clsIO
    {
        int ChanPos(string channelName);

        int ChannelAttribute(object channel, eIOChannelAttributes attribType, ref object attrib);

        int AssignToSampleRateGroup(object channel, short srGroup);
    }

    public interface _clsDAQ
    {
        int CurrentBlockSize(object channel, ref short size);

        int SetCurrentBlock(object channel, int start, int count, ref Array data);
    }

    public interface _clsRibbon
    {
        int LoadIcon(string FileName, int IconID, eIconContainer Container = eIconContainer.creICContext1);

        int SetIcon(string ControlName, int NewIconID);

        int AddGroupToSystemTab(eSysTabs ParentTab, string GroupName, string Caption);

        int AddControl(string ParentGroupName, string ControlName, string Caption, eCallerTypes CallerType, string MethodName, short IsDropdown = 0, string ParentControlName = null, string IconFile = null, eControlTypes ControlType = eControlTypes.ctButton, eControlStyles ControlStyle = eControlStyles.cstText, string ToolTip = null);

        void Refresh();

        int AddMessageBarMessage(string MsgBold, string MsgPlain, int IconID);
    }

    public interface clsEasy : _clsEasy
    {
    }

    public interface clsIO : _clsIO
    {
    }

    public interface clsDAQ : _clsDAQ
    {
    }

    public interface clsRibbon : _clsRibbon
    {
    }

    public interface clsJob
    {
    }

    public interface clsTest
    {
    }

    public interface clsPanel
    {
    }

    public interface clsGraph
    {
    }

    public interface clsComm
    {
    }

    public enum eMsgTypes
    {
        MSGICON_ERROR
    }

    public enum eButtonTypes
    {
        BUTTON_OK
    }

    public enum eIOChannelAttributes
    {
        CHANPROP_SMPLRTGROUP,
        CHANPROP_OVSMPLFACT
    }

    public enum eIconContainer
    {
        creICContext1,
        ICONCTNR_FILE
    }

    public enum eSysTabs
    {
        SYST_CONFIG,
        SYST_VISUAL
    }

    public enum eCallerTypes
    {
        CCALLER_COMMAND
    }

    public enum eControlTypes
    {
        ctButton,
        CTID_BUTTON
    }

    public enum eControlStyles
    {
        cstText,
        CSTY_ICON_VTEXT
    }

    public enum eZeroBalanceMethods
    {
    }

    public enum eZeroBalanceSampleRate
    {
    }
}
