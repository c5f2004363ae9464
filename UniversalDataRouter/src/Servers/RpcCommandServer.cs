/*
 * Command server of the catman RPC add-in, started by the add-in's Initialize. A client connecting
 * and leaving is shown through ShowConnectionState. The commands are the add-in's members:
 *   Identification, IsJobStarted (1 or 0), ReadBlockCounter, FlagChannelCount -> the value
 *   InitFlagChannel;<aux channel>;<reference channel>                          -> <code>;<index>
 *   SetFlagChannelValue;<index>;<value>                                        -> <code>
 *   GetFlagChannelInfo;<index> -> <code>;<aux name>;<aux position>;<reference name>;
 *                                 <reference position>;<sample rate group>;<flag value>
 */
#region Using Directives

using System.Globalization;

using UniversalDataRouter.Entities;
using UniversalDataRouter.Interfaces;

#endregion

namespace UniversalDataRouter.Servers
{
    /// <summary>
    /// Answers each request line of the RPC add-in's clients by calling the ICatmanRpcAddIn member
    /// named by the command and turning its result into one reply line. CommandServerBase does the
    /// reading, splitting and upper-casing. It also turns a null from Execute, or any exception
    /// thrown here (a missing argument or a non-numeric index), into an ERROR reply.
    /// </summary>
    internal class RpcCommandServer : CommandServerBase
    {
        #region Fields

        private readonly CatmanInterfaceModel _catmanInterface;
        private readonly ICatmanRpcAddIn _addIn;

        #endregion

        #region Constructors

        public RpcCommandServer(int port, CatmanInterfaceModel catmanInterface, ICatmanRpcAddIn addIn) : base(port)
        {
            _catmanInterface = catmanInterface;
            _addIn = addIn;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Runs on each client's own thread before its first request is read; OnClientDisconnected
        /// runs on that thread after its last request, even when the read ends in an exception.
        /// </summary>
        protected override void OnClientConnected()
        {
            _addIn.ShowConnectionState(true);
        }

        protected override void OnClientDisconnected()
        {
            _addIn.ShowConnectionState(false);
        }

        /// <summary>
        /// The command arrives trimmed and upper-cased, so "initFlagChannel" matches too, but the
        /// arguments are passed untrimmed, so channel names keep any spaces around them.
        /// </summary>
        protected override string Execute(string command, string[] arguments)
        {
            // The invariant culture keeps the numbers in the replies and the parsed indexes the
            // same on any machine locale.
            var culture = CultureInfo.InvariantCulture;
            switch (command)
            {
                case "IDENTIFICATION":
                    return _addIn.Identification;
                case "ISJOBSTARTED":
                    return _addIn.IsJobStarted ? "1" : "0";
                case "READBLOCKCOUNTER":
                    return _addIn.ReadBlockCounter.ToString(culture);
                case "FLAGCHANNELCOUNT":
                    return _addIn.FlagChannelCount.ToString(culture);
                case "INITFLAGCHANNEL":
                {
                    // The reply is the add-in's code and then the index it wrote, such as "0;3".
                    // The index is sent whatever the code is.
                    var code = _addIn.InitFlagChannel(arguments[0], arguments[1], out var index);
                    return string.Format(culture, "{0};{1}", code, index);
                }
                case "SETFLAGCHANNELVALUE":
                    return _addIn.SetFlagChannelValue(int.Parse(arguments[0], culture), int.Parse(arguments[1], culture)).ToString(culture);
                case "GETFLAGCHANNELINFO":
                {
                    var code = _addIn.GetFlagChannelInfo(int.Parse(arguments[0], culture), out var auxName, out var auxPos, out var refName, out var refPos, out var group, out var value);
                    // The seven fields follow the order of the out parameters, with the code
                    // first. Names are written just as the add-in returns them.
                    return string.Format(culture, "{0};{1};{2};{3};{4};{5};{6}", code, auxName, auxPos, refName, refPos, group, value);
                }
                default:
                    return null;
            }
        }

        #endregion
    }
}
