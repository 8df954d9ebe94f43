/*
 * Translates Norrinix descriptors, events and device statuses into VideoOS access-control objects
 * (servers, units, events, states, credential holders and event types), and maps platform states
 * back into a Norrinix bitmask. All methods are static and keep no state. They share one id
 * scheme: doors are "DEV_n", their access points "AP_IN_DEV_n" and "AP_OUT_DEV_n", credential
 * holders "CH_n" and events "EVENT_n". The Create*Id builders and the Parse* readers must change
 * together, because the readers expect exactly the prefixes the builders write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using Constants = Norrinix.Constants;

namespace Norrinix.Configuration
{
    internal class NorrinixTypeConverter
    {
        /// <summary>
        /// The id is passed through unchanged, and the display name is a fixed prefix followed by
        /// the given address.
        /// </summary>
        public static ACServer CreateAcServer(string id, string address)
        {
            return new ACServer(
                id,
                "Сервер Norrinix. IP: " + address,
                ACBuiltInIconKeys.ServerConnected,
                typeId: Constants.TypeId.Server);
        }

        /// <summary>
        /// Each call draws a new Guid for the platform event id instead of reusing dce.EventId, so
        /// converting the same event twice gives two different ids.
        /// </summary>
        public static ACEvent ToAcEvent(Client.DoorControllerEvent dce)
        {
            var eventId = Guid.NewGuid().ToString();
            var type = dce.EventDescriptor.EventId;
            var chIds = new List<string>();
            // A holder id of zero or below means no holder; the list is then left empty rather
            // than null.
            if (dce.CredentialHolderId > 0)
            {
                chIds.Add(CreateCredentialHolderId(dce.CredentialHolderId));
            }
            string sourceId;
            // Direction A or B makes the event come from an access point: source 7 with DirectionB
            // gives "AP_IN_DEV_7". Any other direction reports the door itself, "DEV_7".
            if (dce.Dir == Constants.Direction.DirectionA ||
                dce.Dir == Constants.Direction.DirectionB)
            {
                sourceId = CreateAccessPointId(CreateDeviceId(dce.NorrinixSourceApId), dce.Dir);
            }
            else
            {
                sourceId = CreateDeviceId(dce.NorrinixSourceApId);
            }
            return new ACEvent(eventId, type, sourceId, dce.Timestamp, dce.EventDescriptor.EventMessage, null, chIds);
        }

        /// <summary>
        /// The state ids and the icon are both derived from the same status, and the result is
        /// keyed by the status's DeviceId string as given.
        /// </summary>
        public static ACState ToAcState(DeviceStatus deviceStatus)
        {
            var stateIds = GetDeviceStates(deviceStatus);
            var iconKey = GetDeviceStateIconKey(deviceStatus);
            return new ACState(deviceStatus.DeviceId, stateIds, iconKey);
        }

        /// <summary>
        /// Builds a Norrinix bitmask from platform state ids. Ids that match none of the door
        /// statuses are ignored, and an empty list yields the online bit alone.
        /// </summary>
        public static int CreateNorrinixStateMask(ACState state)
        {
            int stateMask = 0;
            stateMask |= Constants.DeviceState.STATE_ONLINE; // always/unconditionally set
            // Each id is tested against every status separately, so a list holding both Open and
            // Closed sets both bits.
            foreach (var stateTypeId in state.StateTypeIds)
            {
                if (stateTypeId.Equals(Constants.DoorStatusId.Closed))
                {
                    stateMask |= Constants.DeviceState.STATE_CLOSED;
                }

                if (stateTypeId.Equals(Constants.DoorStatusId.Open))
                {
                    stateMask |= Constants.DeviceState.STATE_OPENED;
                }

                if (stateTypeId.Equals(Constants.DoorStatusId.Locked))
                {
                    stateMask |= Constants.DeviceState.STATE_MNG_LOCKED;
                }

                if (stateTypeId.Equals(Constants.DoorStatusId.Unlocked))
                {
                    stateMask |= Constants.DeviceState.STATE_MNG_UNLOCKED;
                }

                if (stateTypeId.Equals(Constants.DoorStatusId.Normal))
                {
                    stateMask |= Constants.DeviceState.STATE_MNG_NORMAL;
                }

                // Unknown clears every bit set so far except online, so order matters: [Open,
                // Unknown, Locked] ends as ONLINE | MNG_LOCKED, while [Locked, Unknown] ends as
                // ONLINE alone.
                if (stateTypeId.Equals(Constants.DoorStatusId.Unknown))
                {
                    stateMask = stateMask & Constants.DeviceState.STATE_ONLINE;
                }
            }
            return stateMask;
        }

        /// <summary>
        /// The access point's ParentId string is passed through as it stands, without the
        /// zero-to-null mapping that the door overloads apply.
        /// </summary>
        public static ACUnit ToAcUnit(AccessPointDescriptor accessPoint)
        {
            return new ACUnit(
                accessPoint.AccessPointId,
                accessPoint.AccessPointName,
                ACBuiltInIconKeys.AccessPoint,
                typeId: Constants.TypeId.AccessPoint,
                parentItemId: accessPoint.ParentId);
        }

        /// <summary>
        /// Builds a door unit with the id taken from NorrinixApId rather than DeviceId; both produce
        /// the same "DEV_n" value.
        /// </summary>
        public static ACUnit ToAcUnit(DeviceDescriptor device)
        {
            // The door icon is chosen only when Type equals the door type id. Any other type gets
            // the access point icon but keeps its own typeId.
            return new ACUnit(
                CreateDeviceId(device.NorrinixApId),
                device.DeviceName,
                device.Type == Constants.TypeId.Door ? ACBuiltInIconKeys.Door : ACBuiltInIconKeys.AccessPoint,
                typeId: device.Type,
                parentItemId:
                    device.ParentId == 0 ? // This seems odd, but Norrinix reports 0 to mean that there is no parent, whereas Milestone
                        null :             // has null in the same situations, and an erroneous 0 crashes the system
                        device.ParentId.ToString(),
                unsupportedCommandIds: device.UnsupportedCommands);
        }

        /// <summary>
        /// Creates a list of access unit entries for each doors and their primary and secondary access points, since Norrinix doesn't model access points
        /// separately.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static IEnumerable<ACUnit> ToAcUnits(DeviceDescriptor device)
        {
            //Doors AND access points are required to support remote lock/unlock.
            //If the ACUnit added is of type door, it has to have two access points as children.
            yield return new ACUnit(
                device.DeviceId,
                device.DeviceName,
                device.Type == Constants.TypeId.Door ? ACBuiltInIconKeys.Door : ACBuiltInIconKeys.AccessPoint,
                typeId: device.Type,
                parentItemId:
                    device.ParentId == 0 ? // This seems odd, but Norrinix reports 0 to mean that there is no parent, whereas Milestone
                    null :                 // has null in the same situations, and an erroneous 0 crashes the system
                    device.ParentId.ToString(),
                unsupportedCommandIds: device.UnsupportedCommands);

            // Direction B is the "IN" side, so for "DEV_7" this gives "AP_IN_DEV_7". The door unit
            // is yielded first, and both access points take its DeviceId as their parent.
            string accessPoint1Id = CreateAccessPointId(device.DeviceId, Constants.Direction.DirectionB);
            yield return new ACUnit(
                accessPoint1Id,
                device.DeviceName + " (вход)",
                ACBuiltInIconKeys.AccessPoint,
                typeId: Constants.TypeId.AccessPoint,
                parentItemId: device.DeviceId);

            // Direction A is the "OUT" side, giving "AP_OUT_DEV_7"; ParseApDirection maps these
            // prefixes back to the same two directions.
            string accessPoint2Id = CreateAccessPointId(device.DeviceId, Constants.Direction.DirectionA);
            yield return new ACUnit(
                accessPoint2Id,
                device.DeviceName + " (выход)",
                ACBuiltInIconKeys.AccessPoint,
                typeId: Constants.TypeId.AccessPoint,
                parentItemId: device.DeviceId);
        }

        /// <summary>
        /// Builds a platform credential holder whose image, properties and name tags come from the
        /// descriptor.
        /// </summary>
        public static ACCredentialHolder ToAcCredentialHolder(CredentialHolderDescriptor credentialHolderDescriptor, NorrinixSystemProperties systemProperties)
        {
            Bitmap img = null;
            // A null or empty photo leaves the image null. Bytes that Image.FromStream cannot
            // decode make it throw, so the whole conversion fails.
            if (credentialHolderDescriptor.Photo != null && credentialHolderDescriptor.Photo.Length > 0)
            {
                // The bitmap copy is built from the decoded image, so the stream and the decoded
                // image are released once conversion finishes.
                using (var stream = new MemoryStream(credentialHolderDescriptor.Photo))
                using (var decoded = Image.FromStream(stream))
                    img = new Bitmap(decoded);
            }

            // Properties are added only when they have content, in the order Department, Card Id,
            // Position. Card Id carries EmpId itself and is added only when EmpId is positive.
            var properties = new List<ACProperty>();
            if (!string.IsNullOrWhiteSpace(credentialHolderDescriptor.Department))
            {
                properties.Add(new ACProperty("Department", credentialHolderDescriptor.Department));
            }
            if (credentialHolderDescriptor.EmpId > 0)
            {
                properties.Add(new ACProperty("Card Id", credentialHolderDescriptor.EmpId.ToString()));
            }
            if (!string.IsNullOrWhiteSpace(credentialHolderDescriptor.Position))
            {
                properties.Add(new ACProperty("Position", credentialHolderDescriptor.Position));
            }

            // The id is "CH_" plus EmpId, so 42 gives "CH_42", which ParseEmpId turns back into
            // 42. A blank Position yields an empty tag array rather than null.
            return new ACCredentialHolder(
                CreateCredentialHolderId(credentialHolderDescriptor.EmpId),
                name: credentialHolderDescriptor.Name,
                nameTags: !string.IsNullOrWhiteSpace(credentialHolderDescriptor.Position) ? new[] { credentialHolderDescriptor.Position } : new string[0],
                image: img,
                properties: properties);
        }

        /// <summary>
        /// The Norrinix event id string becomes the event type id, the same value ToAcEvent sets as
        /// each event's type, so an event and its type carry one id.
        /// </summary>
        public static ACEventType ToAcEventType(EventDescriptor eventDescriptor)
        {
            var typeId = eventDescriptor.EventId;
            return new ACEventType(typeId, eventDescriptor.EventMessage, null, null, eventDescriptor.Categories);
        }

        /// <summary>
        /// DirectionA maps to "OUT", DirectionB to "IN" and anything else to "?". That last case
        /// gives ids such as "AP_?_DEV_7", which ParseApDirection rejects.
        /// </summary>
        public static string CreateAccessPointId(string deviceId, Constants.Direction dir)
        {
            var format = "AP_{0}_{1}";
            var dirStr = dir == Constants.Direction.DirectionA ? "OUT" : dir == Constants.Direction.DirectionB ? "IN" : "?";
            return string.Format(format, dirStr, deviceId);
        }

        /// <summary>
        /// Prefixes the employee id, for example 42 becomes "CH_42"; ParseEmpId reads it back by
        /// dropping the three-character prefix.
        /// </summary>
        public static string CreateCredentialHolderId(int empId)
        {
            return "CH_" + empId;
        }

        /// <summary>
        /// Prefixes the access point number, for example 7 becomes "DEV_7";
        /// DeviceDescriptor.ParseNorrinixApId reads the number after the last underscore.
        /// </summary>
        public static string CreateDeviceId(int norrinixApId)
        {
            return "DEV_" + norrinixApId;
        }

        /// <summary>
        /// Prefixes the event type number, for example 12 becomes "EVENT_12".
        /// </summary>
        public static string CreateEventId(int typeId)
        {
            return "EVENT_" + typeId;
        }

        /// <summary>
        /// Only the prefix is checked: "AP_OUT_DEV_7" gives DirectionA, "AP_IN_DEV_7" gives
        /// DirectionB, and any other string throws ArgumentException.
        /// </summary>
        public static Constants.Direction ParseApDirection(string accessPointId)
        {
            if (accessPointId.StartsWith("AP_OUT"))
            {
                return Constants.Direction.DirectionA;
            }
            else if (accessPointId.StartsWith("AP_IN"))
            {
                return Constants.Direction.DirectionB;
            }
            throw new ArgumentException("accessPointId must start with either \"AP_OUT\" or \"AP_IN\".");
        }

        /// <summary>
        /// Drops the first three characters without checking them, so "CH_42" gives 42. Null, empty
        /// or shorter strings give -1, and a non-numeric remainder makes int.Parse throw.
        /// </summary>
        public static int ParseEmpId(string credentialHolderId)
        {
            if (string.IsNullOrEmpty(credentialHolderId) || credentialHolderId.Length < 4)
            {
                return -1;
            }
            return int.Parse(credentialHolderId.Substring(3));
        }

        /// <summary>
        /// Maps the culture's two-letter language to a Norrinix locale code. A null culture gives
        /// -1, and any language not listed falls back to 0 like English: "de-DE" gives 0, while
        /// "ru-RU" gives 1.
        /// </summary>
        public static int GetNorrinixLocaleCode(CultureInfo ci)
        {
            if(ci==null)
            {
                return -1;
            }
            var language = ci.TwoLetterISOLanguageName;
            if(language.Equals("en"))
            {
                return 0; //english
            }
            if (language.Equals("ru"))
            {
                return 1;
            }
            if (language.Equals("bg"))
            {
                return 2;
            }
            if (language.Equals("az"))
            {
                return 3;
            }
            if (language.Equals("pl"))
            {
                return 4;
            }
            if (language.Equals("ro"))
            {
                return 5;
            }
            return 0; //default to english
        }

        /// <summary>
        /// Yields the state ids for a status lazily. A null status or a type other than door gives
        /// only the common Unknown id.
        /// </summary>
        private static IEnumerable<string> GetDeviceStates(DeviceStatus status)
        {
            if (status == null)
            {
                yield return Constants.CommonStatusId.Unknown;
            }
            else if (status.Type == Constants.TypeId.Door)
            {
                // An offline door reports the door Unknown id alone, with no open or lock state.
                if (!status.IsOnline)
                {
                    yield return Constants.DoorStatusId.Unknown;
                    yield break;
                }

                // An online door always yields exactly two ids: first open or closed, then one
                // lock mode.
                yield return status.IsOpened ? Constants.DoorStatusId.Open : Constants.DoorStatusId.Closed;

                // Locked wins over Normal when both bits are set. Unlocked is reported whenever
                // neither is set, even if the unlocked bit itself is clear.
                yield return status.IsMngLocked ? Constants.DoorStatusId.Locked : (status.IsMngNormal ? Constants.DoorStatusId.Normal : Constants.DoorStatusId.Unlocked);
            }
            else
            {
                yield return Constants.CommonStatusId.Unknown;
            }
        }

        /// <summary>
        /// Picks the icon key from the same flags GetDeviceStates reads.
        /// </summary>
        private static string GetDeviceStateIconKey(DeviceStatus status)
        {
            // A null or offline status returns the door-unknown icon whatever the device type is.
            if (status == null || !status.IsOnline)
            {
                return ACBuiltInIconKeys.DoorUnknown;
            }

            if (status.Type == Constants.TypeId.Door)
            {
                if (status.IsOpened)
                {
                    // Normal mode is shown with the locked icons, so only a status with neither
                    // the locked nor the normal bit gets an unlocked icon.
                    if (status.IsMngLocked || status.IsMngNormal)
                    {
                        return ACBuiltInIconKeys.DoorOpenLocked;
                    }
                    else
                    {
                        return ACBuiltInIconKeys.DoorOpenUnlocked;
                    }
                }
                else
                {
                    if (status.IsMngLocked || status.IsMngNormal)
                    {
                        return ACBuiltInIconKeys.DoorClosedLocked;
                    }
                    else
                    {
                        return ACBuiltInIconKeys.DoorClosedUnlocked;
                    }
                }
            }
            else
            {
                // An online device that is not a door returns the common Unknown status id as its
                // icon key.
                return Constants.CommonStatusId.Unknown;
            }
        }
    }
}
