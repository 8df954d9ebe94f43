/*
 * String ids for the events raised when the server connects or disconnects.
 */
namespace Norrinix.Constants
{
  internal static class ServerEventId
  {
    public const string Connected = "SE_ServerConnected";
    public const string Disconnected = "SE_ServerDisconnected";
  }
}
