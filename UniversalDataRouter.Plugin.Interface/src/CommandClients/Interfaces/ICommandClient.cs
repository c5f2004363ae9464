/*
 * Common contract for text command clients: ExecuteCommand only sends, while ExecuteQuery sends
 * and then returns the reply.
 */
using System;

namespace UniversalDataRouter.Plugin.Interface.CommandClients.Interfaces
{
    public interface ICommandClient : IDisposable
    {
        bool IsConnected { get; }

        void Connect();

        void Disconnect();

        void ExecuteCommand(string command);

        string ExecuteQuery(string query);
    }
}
