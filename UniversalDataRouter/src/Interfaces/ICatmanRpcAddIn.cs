/*
 * Members the RPC add-in offers beside the catman add-in contract; the RPC command server calls
 * them for its clients. The flag channel calls return an ErrorCodes value.
 */
namespace UniversalDataRouter.Interfaces
{
    public interface ICatmanRpcAddIn
    {
        string Identification { get; }

        bool IsJobStarted { get; }

        ulong ReadBlockCounter { get; }

        int FlagChannelCount { get; }

        void ShowConnectionState(bool isConnected);

        int InitFlagChannel(string auxChannelName, string refChannelName, out int flagChannelIndex);

        int SetFlagChannelValue(int flagChannelIndex, int flagChannelValue);

        int GetFlagChannelInfo(int flagChannelIndex, out string auxChannelName, out int auxChannelPos, out string refChannelName, out int refChannelPos, out int sampleRateGroup, out int flagValue);
    }
}
