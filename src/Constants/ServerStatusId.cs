/*
 * String ids for the server's connected and disconnected statuses.
 */
namespace Norrinix.Constants
{
  internal static class ServerStatusId
  {
    public const string Connected = "SS_Connected";
    public const string Disconnected = "SS_Disconnected";
  }
}
