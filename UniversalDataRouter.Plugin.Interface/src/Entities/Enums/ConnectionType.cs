/*
 * Transport variants that combine plain, secure or WebSocket connections with or without
 * authentication. Unknown is 0 and therefore the default.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.Enums
{
    public enum ConnectionType
    {
        Unknown,
        Plain,
        PlainAuthenticated,
        Secure,
        SecureAuthenticated,
        WebSocket,
        WebSocketAuthenticated,
        SecureWebSocket,
        SecureWebSocketAuthenticated
    }
}
