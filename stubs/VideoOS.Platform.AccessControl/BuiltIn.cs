// Stand-in for the host's access control SDK: the built-in icon keys and type categories that the plug-in names.
namespace VideoOS.Platform.AccessControl
{
    public static class ACBuiltInIconKeys
    {
        public const string ServerConnected = "ServerConnected";
        public const string ServerDisconnected = "ServerDisconnected";
        public const string Door = "Door";
        public const string DoorUnknown = "DoorUnknown";
        public const string DoorOpenLocked = "DoorOpenLocked";
        public const string DoorOpenUnlocked = "DoorOpenUnlocked";
        public const string DoorClosedLocked = "DoorClosedLocked";
        public const string DoorClosedUnlocked = "DoorClosedUnlocked";
        public const string AccessPoint = "AccessPoint";
    }
}

namespace VideoOS.Platform.AccessControl.TypeCategories
{
    public static class ACBuiltInEventTypeCategories
    {
        public const string CredentialHolderAccessGranted = "CredentialHolderAccessGranted";
        public const string CredentialHolderAccessDenied = "CredentialHolderAccessDenied";
        public const string AccessRequest = "AccessRequest";
        public const string Warning = "Warning";
        public const string Error = "Error";
    }

    public static class ACBuiltInStateTypeCategories
    {
        public const string ServerStatusConnectionConnected = "ServerStatusConnectionConnected";
        public const string ServerStatusConnectionNotConnected = "ServerStatusConnectionNotConnected";
        public const string DoorStateOpen = "DoorStateOpen";
        public const string DoorStateClosed = "DoorStateClosed";
        public const string DoorStateLocked = "DoorStateLocked";
        public const string DoorStateUnlocked = "DoorStateUnlocked";
        public const string Warning = "Warning";
        public const string Error = "Error";
    }

    public static class ACBuiltInCommandTypeCategories
    {
        public const string GrantAccess = "GrantAccess";
        public const string AccessRequest = "AccessRequest";
    }

    public static class ACBuiltInUnitTypeCategories
    {
        public const string Door = "Door";
        public const string AccessPoint = "AccessPoint";
    }
}
