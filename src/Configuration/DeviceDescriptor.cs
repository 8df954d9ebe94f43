using System;
using System.Collections.Generic;
using VideoOS.Platform.AccessControl.Plugin;

namespace Norrinix.Configuration
{
    /// <summary>
    /// An access point as reported by the system, with a string parent id used directly as the
    /// platform parent item id.
    /// </summary>
    public class AccessPointDescriptor
    {
        public string AccessPointId { get; set; }

        public string ParentId { get; set; }

        public string AccessPointName { get; set; }

        public IEnumerable<ACProperty> Properties { get; set; }

        public AccessPointDescriptor(string accessPointId, string accessPointName, string parentId, IEnumerable<ACProperty> properties = null)
        {
            AccessPointId = accessPointId;
            AccessPointName = accessPointName;
            Properties = properties;
            ParentId = parentId;
        }
    }

    /// <summary>
    /// A door or access point keyed by its numeric system id; DeviceId is always derived from
    /// NorrinixApId as "DEV_" plus the number.
    /// </summary>
    public class DeviceDescriptor
    {
        public int NorrinixApId { get; set; }

        public int ParentId { get; set; }

        public string DeviceId { get; set; }

        public string DeviceName { get; set; }

        public string Type { get; set; }

        public IEnumerable<ACProperty> Properties { get; set; }

        public IEnumerable<string> UnsupportedCommands { get; set; }

        public DeviceDescriptor(
            int parentId,
            int norrinixApId,
            string deviceName,
            string type,
            IEnumerable<string> unsupportedCommands,
            IEnumerable<ACProperty> properties = null)
        {
            // ParentId is always 0 here regardless of the parentId argument, so ToAcUnit always
            // emits a null parent.
            ParentId = 0;
            NorrinixApId = norrinixApId;
            DeviceName = deviceName;
            Type = type;
            Properties = properties;
            UnsupportedCommands = unsupportedCommands;
            DeviceId = NorrinixTypeConverter.CreateDeviceId(norrinixApId);
        }

        /// <summary>
        /// Parses the number after the last underscore: "DEV_123" and "AP_IN_DEV_123" both give
        /// 123. Throws if that part is not a number.
        /// </summary>
        public static int ParseNorrinixApId(string deviceId)
        {
            return int.Parse(deviceId.Substring(deviceId.LastIndexOf('_') + 1));
        }
    }
}
