/*
 * Defines the fixed event, state, command and element types that the plugin reports to the access
 * control platform, each with an id and a Russian display name. The types are grouped into arrays,
 * and those arrays supply the ids for the door, access point and server element types. The static
 * initializers in each class run from top to bottom, so every array must stay below the fields it
 * lists. Door and access point types are built on each call because the caller supplies their
 * event ids.
 */
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Elements;
using TypeCategories = VideoOS.Platform.AccessControl.TypeCategories;

namespace Norrinix.Constants
{
    static class EventTypes
    {
        /// <summary>
        /// A server has connected
        /// </summary>
        public static ACEventType ServerConnected =
            new ACEventType(ServerEventId.Connected, "Сервер подключен");

        /// <summary>
        /// A server has disconnected.
        /// </summary>
        public static ACEventType ServerDisconnected =
            new ACEventType(ServerEventId.Disconnected, "Соединение с сервером потеряно",
                            null, null,
                            new[] { TypeCategories.ACBuiltInEventTypeCategories.Error });


        /// <summary>
        /// ElementTypes.ServerType reads this array for its event ids. It is declared after both
        /// entries because a position above them would capture them while they are still null.
        /// </summary>
        public static ACEventType[] ServerEventTypes = { ServerConnected, ServerDisconnected };
    }

    static class StateTypes
    {
        /// <summary>
        /// Carries both the not-connected category and Warning, so a lost connection shows as a
        /// warning state on the server.
        /// </summary>
        public static ACStateType ServerDisconnected =
            new ACStateType(ServerStatusId.Disconnected, "Нет связи", null,
                            null, new[] { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.ServerStatusConnectionNotConnected, TypeCategories.ACBuiltInStateTypeCategories.Warning });

        public static ACStateType ServerConnected =
            new ACStateType(ServerStatusId.Connected, "Есть связь", null,
                            null, new[] { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.ServerStatusConnectionConnected });

        public static ACStateType DoorUnknown =
            new ACStateType(DoorStatusId.Unknown, "Неизвестно", null,
                            null, new[] { TypeCategories.ACBuiltInStateTypeCategories.Error });

        public static ACStateType DoorOpen =
            new ACStateType(DoorStatusId.Open, "Открыто", null,
                            null, new[] { TypeCategories.ACBuiltInStateTypeCategories.DoorStateOpen });

        public static ACStateType DoorClosed =
            new ACStateType(DoorStatusId.Closed, "Закрыто", null,
                            null, new[] { TypeCategories.ACBuiltInStateTypeCategories.DoorStateClosed });
        public static ACStateType DoorLocked =
            new ACStateType(DoorStatusId.Locked, "Заблокировано", null,
                            null, new[] { TypeCategories.ACBuiltInStateTypeCategories.DoorStateLocked });
        public static ACStateType DoorUnlocked =
            new ACStateType(DoorStatusId.Unlocked, "Разблокировано", null,
                            null, new[] { TypeCategories.ACBuiltInStateTypeCategories.DoorStateUnlocked });

        /// <summary>
        /// Uses the shorter constructor, so unlike the other door states it has no categories.
        /// </summary>
        public static ACStateType DoorNormal =
            new ACStateType(DoorStatusId.Normal, "Нормальный", null);


        public static ACStateType[] ServerStateTypes = { ServerDisconnected, ServerConnected };
        /// <summary>
        /// Every id in this array becomes a state the door type can report, so a new door state
        /// must be added here before it can be used.
        /// </summary>
        public static ACStateType[] DoorStateTypes = { DoorUnknown, DoorOpen, DoorClosed, DoorLocked, DoorUnlocked, DoorNormal };
    }

    static class CommandTypes
    {
        public static ACCommandType DoorUnlock =
            new ACCommandType(DoorCommandId.Unlock, "Разблокировать", null);
        public static ACCommandType DoorLock =
            new ACCommandType(DoorCommandId.Lock, "Заблокировать", null);

        public static ACCommandType DoorNormal =
            new ACCommandType(DoorCommandId.Normal, "Нормальный", null);

        public static ACCommandType DoorOpenA =
            new ACCommandType(DoorCommandId.OpenA, "Открыть(выход)", null, null, new[] { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.GrantAccess });

        public static ACCommandType DoorOpenB =
            new ACCommandType(DoorCommandId.OpenB, "Открыть(вход)", null, null, new[] { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.GrantAccess });


        /// <summary>
        /// Tagged with both AccessRequest and GrantAccess, while OprDeny below carries only
        /// AccessRequest, so only the allow answer also counts as granting access.
        /// </summary>
        public static ACCommandType DoorOprAllow =
            new ACCommandType(DoorCommandId.OprAllow, "Разрешить доступ", null, null, new[] { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.AccessRequest, VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.GrantAccess });

        public static ACCommandType DoorOprDeny =
            new ACCommandType(DoorCommandId.OprDeny, "Запретить доступ", null, null, new[] { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.AccessRequest });


        /// <summary>
        /// The order here is the order of command ids given to the door type, and it differs from
        /// the declaration order above.
        /// </summary>
        public static ACCommandType[] DoorCommands = { DoorNormal, DoorLock, DoorUnlock, DoorOpenA, DoorOpenB, DoorOprAllow, DoorOprDeny };

        public static ACCommandType ApOpen = new ACCommandType(ApCommandId.Open, "Открыть", null, null, new[] { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.GrantAccess });

        public static ACCommandType[] ApCommands = { ApOpen };
    }

    static class ElementTypes
    {
        /// <summary>
        /// Builds a new door type on every call, pairing all door states and door commands with the
        /// caller's event ids; nothing is cached.
        /// </summary>
        public static ACUnitType CreateDoorType(IEnumerable<string> eventTypeIds)
        {
            return new ACUnitType(TypeId.Door, "Дверь", null,
                                  null, new[] { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInUnitTypeCategories.Door },
                                  StateTypes.DoorStateTypes.Select(s => s.Id),
                                  CommandTypes.DoorCommands.Select(d => d.Id),
                                  eventTypeIds);
        }

        public static ACUnitType CreateAccessPointType(IEnumerable<string> eventTypeIds)
        {
            // Passes null for the state ids, so access points report no states and offer only the
            // single open command.
            return new ACUnitType(TypeId.AccessPoint, "Точка доступа", null,
                                  null, new[] { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInUnitTypeCategories.AccessPoint },
                                  null,
                                  CommandTypes.ApCommands.Select(d => d.Id),
                                  eventTypeIds);
        }

        /// <summary>
        /// Unlike the unit types, this is built once, with the server states and server events and
        /// null in the command slot, so servers take no commands.
        /// </summary>
        public static ACServerType ServerType =
            new ACServerType(TypeId.Server, "Norrinix", ACBuiltInIconKeys.ServerConnected,
                             null, null,
                             StateTypes.ServerStateTypes.Select(s => s.Id),
                             null,
                             EventTypes.ServerEventTypes.Select(t => t.Id));
    }
}
