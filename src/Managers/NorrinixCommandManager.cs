/*
 * Turns one host command on one unit into a single client call. The unit id is parsed to a
 * Norrinix device id, and the command type id picks the call: a device mode, an open in a
 * direction, or an operator allow or deny. A NorrinixClientException becomes a failed result
 * carrying its message, and an unknown command type fails without contacting the server.
 */
using VideoOS.Platform.AccessControl.Plugin;
using Norrinix.Client;
using Norrinix.Configuration;
using Norrinix.Constants;

namespace Norrinix.Managers
{
    /// <summary>
    /// Sends door and access point commands to the server. Commands go out without a reply, so
    /// success means the command was queued on a live link.
    /// </summary>
    class NorrinixCommandManager : ACCommandManager
    {
        private readonly NorrinixClient _client;

        public NorrinixCommandManager(NorrinixClient client)
        {
            _client = client;
        }

        public override ACCommandResult ExecuteCommand(string unitId, string commandTypeId, string vmsUserName)
        {
            try
            {
                // The unit id is parsed before the command is matched, so even an unknown command
                // type goes through this parse first.
                var deviceId = DeviceDescriptor.ParseNorrinixApId(unitId);
                switch (commandTypeId)
                {
                    case DoorCommandId.Lock:
                        _client.SetDeviceMode(deviceId, DeviceState.STATE_MNG_LOCKED);
                        break;
                    case DoorCommandId.Unlock:
                        _client.SetDeviceMode(deviceId, DeviceState.STATE_MNG_UNLOCKED);
                        break;
                    case DoorCommandId.Normal:
                        _client.SetDeviceMode(deviceId, DeviceState.STATE_MNG_NORMAL);
                        break;
                    case DoorCommandId.OpenA:
                        _client.OpenDevice(deviceId, Direction.DirectionA);
                        break;
                    case DoorCommandId.OpenB:
                        _client.OpenDevice(deviceId, Direction.DirectionB);
                        break;
                    case DoorCommandId.OprAllow:
                        // Allow is sent as action 1 and deny as action 0, on the same device id.
                        _client.SetOprAction(deviceId, 1);
                        break;
                    case DoorCommandId.OprDeny:
                        _client.SetOprAction(deviceId, 0);
                        break;
                    case ApCommandId.Open:
                        // An access point's direction is not fixed by the command. It is read from
                        // the access point's own unit id, so a single Open command serves both
                        // directions.
                        _client.OpenDevice(deviceId, NorrinixTypeConverter.ParseApDirection(unitId));
                        break;
                    default:
                        return new ACCommandResult(false, "Unknown command: " + commandTypeId);
                }
                return new ACCommandResult(true);
            }
            catch (NorrinixClientException ex)
            {
                // The log line gets the stack trace, but the host's result gets only the message.
                ACUtil.Log(true, "Norrinix.Plugin.CommandManager", "Error executing command: " + ex.Message + '\n' + ex.StackTrace);
                return new ACCommandResult(false, ex.Message);
            }
        }
    }
}
