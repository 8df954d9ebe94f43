// Stand-in for the host's access control SDK: the plug-in's entry types, its managers and the values
// they exchange with the host. The managers' Fire methods raise plain events that a host subscribes to.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VideoOS.Platform.AccessControl.Elements;

namespace VideoOS.Platform.AccessControl.Plugin
{
    /// <summary>
    /// The class the host looks for in a plug-in assembly.
    /// </summary>
    public abstract class ACPlugin
    {
        public abstract string Name { get; }
        public abstract IEnumerable<ACPropertyDefinition> GetPropertyDefinitions();
        public abstract ACPropertyValidationResult ValidateProperties(IEnumerable<ACProperty> properties);
        public abstract ACSystem GenerateAccessControlSystem();
    }

    /// <summary>
    /// One configured access control system; Init gets the stored configuration, or null the first
    /// time.
    /// </summary>
    public abstract class ACSystem
    {
        public abstract void Init(ACConfiguration configuration);
        public abstract void SetProperties(IEnumerable<ACProperty> properties);
        public abstract void Close();
        public abstract ACCommandManager CommandManager { get; }
        public abstract ACConfigurationManager ConfigurationManager { get; }
        public abstract ACConnectionManager ConnectionManager { get; }
        public abstract ACCredentialHolderManager CredentialHolderManager { get; }
        public abstract ACEventManager EventManager { get; }
        public abstract ACStateManager StateManager { get; }
    }

    public abstract class ACConnectionManager
    {
        public event Action<bool> ConnectionStateChanged;
        public abstract void Connect();
        public abstract void Disconnect();

        protected void FireACSystemConnectionStateChanged(bool connected)
        {
            ConnectionStateChanged?.Invoke(connected);
        }
    }

    /// <summary>
    /// A fetch ends with either a configuration or an error text.
    /// </summary>
    public abstract class ACConfigurationManager
    {
        public event Action<ACConfiguration, string> FetchConfigurationStatusChanged;
        public abstract void StartFetchConfiguration();

        protected void FireFetchConfigurationStatusChanged(ACConfiguration configuration, string errorText)
        {
            FetchConfigurationStatusChanged?.Invoke(configuration, errorText);
        }
    }

    public abstract class ACStateManager
    {
        public event Action<IEnumerable<ACState>> StatesChanged;
        public abstract IEnumerable<ACState> GetStates(IEnumerable<string> ids);

        protected void FireStatesChanged(IEnumerable<ACState> states)
        {
            StatesChanged?.Invoke(states);
        }
    }

    public abstract class ACCommandManager
    {
        public abstract ACCommandResult ExecuteCommand(string unitId, string commandTypeId, string vmsUserName);
    }

    public abstract class ACCredentialHolderManager
    {
        /// <summary>
        /// Null ids mean that every credential holder the host has may be stale.
        /// </summary>
        public event Action<IEnumerable<string>> CredentialHoldersInvalidated;
        public abstract bool CredentialHolderImageOverrideEnabled { get; }
        public abstract bool CredentialHolderSearchSupported { get; }
        public abstract ACCredentialHolder GetCredentialHolder(string credentialHolderId);
        public abstract ACCredentialHolderSearchResults SearchCredentialHolders(string searchString, int searchLimit);

        protected void FireCredentialHoldersInvalidated(IEnumerable<string> credentialHolderIds)
        {
            CredentialHoldersInvalidated?.Invoke(credentialHolderIds);
        }
    }

    public abstract class ACEventManager
    {
        public event Action<IEnumerable<ACEvent>> EventsOccurred;

        protected void FireEventsOccurred(IEnumerable<ACEvent> events)
        {
            EventsOccurred?.Invoke(events);
        }
    }

    public static class ACUtil
    {
        public static void Log(bool isError, string source, string message)
        {
            Console.Error.WriteLine((isError ? "ERROR " : "INFO ") + source + ": " + message);
        }
    }

    public class ACProperty
    {
        public string Key { get; }
        public string Value { get; }

        public ACProperty(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }

    /// <summary>
    /// What the host shows an administrator for one property of a system.
    /// </summary>
    public class ACPropertyDefinition
    {
        public string Key { get; }
        public string DisplayName { get; }
        public string DefaultValue { get; }
        public string Tooltip { get; }
        public string ValueType { get; }

        public ACPropertyDefinition(string key, string displayName, string defaultValue, int displayOrder, bool isReadOnly,
                                    string tooltip, string valueType, IEnumerable<ACProperty> valueTypeProperties = null)
        {
            Key = key;
            DisplayName = displayName;
            DefaultValue = defaultValue;
            Tooltip = tooltip;
            ValueType = valueType;
        }
    }

    /// <summary>
    /// Valid when made without arguments; otherwise names the refused property and says why.
    /// </summary>
    public class ACPropertyValidationResult
    {
        public string Key { get; }
        public string ErrorText { get; }
        public bool IsValid => ErrorText == null;

        public ACPropertyValidationResult() { }

        public ACPropertyValidationResult(string key, string errorText)
        {
            Key = key;
            ErrorText = errorText;
        }
    }

    public class ACCommandResult
    {
        public bool Success { get; }
        public string ErrorText { get; }

        public ACCommandResult(bool success, string errorText = null)
        {
            Success = success;
            ErrorText = errorText;
        }
    }

    /// <summary>
    /// An event on a server or unit, with the credential holders it concerns.
    /// </summary>
    public class ACEvent
    {
        public string Id { get; }
        public string TypeId { get; }
        public string SourceId { get; }
        public DateTime Time { get; }
        public string Message { get; }
        public IEnumerable<string> CredentialHolderIds { get; }

        public ACEvent(string id, string typeId, string sourceId, DateTime time, string message, string details,
                       IEnumerable<string> credentialHolderIds, IEnumerable<string> relatedSourceIds = null, IEnumerable<ACProperty> properties = null)
        {
            Id = id;
            TypeId = typeId;
            SourceId = sourceId;
            Time = time;
            Message = message;
            CredentialHolderIds = credentialHolderIds ?? Enumerable.Empty<string>();
        }
    }

    /// <summary>
    /// The states a server or unit is in now, and the icon that shows them.
    /// </summary>
    public class ACState
    {
        public string SourceId { get; }
        public IEnumerable<string> StateTypeIds { get; }
        public string IconKey { get; }

        public ACState(string sourceId, IEnumerable<string> stateTypeIds, string iconKey)
        {
            SourceId = sourceId;
            StateTypeIds = stateTypeIds.ToList();
            IconKey = iconKey;
        }
    }

    public class ACCredentialHolder
    {
        public string Id { get; }
        public string Name { get; }
        public Bitmap Image { get; }
        public IEnumerable<ACProperty> Properties { get; }

        public ACCredentialHolder(string id, string name = null, IEnumerable<string> nameTags = null, Bitmap image = null, IEnumerable<ACProperty> properties = null)
        {
            Id = id;
            Name = name;
            Image = image;
            Properties = properties ?? Enumerable.Empty<ACProperty>();
        }
    }

    public class ACCredentialHolderSearchResult
    {
        public string Id { get; }
        public string Name { get; }

        public ACCredentialHolderSearchResult(string id, string name, IEnumerable<string> nameTags)
        {
            Id = id;
            Name = name;
        }
    }

    /// <summary>
    /// Clipped tells the host that more holders matched than the limit let through.
    /// </summary>
    public class ACCredentialHolderSearchResults
    {
        public IEnumerable<ACCredentialHolderSearchResult> Results { get; }
        public bool Clipped { get; }

        public ACCredentialHolderSearchResults(IEnumerable<ACCredentialHolderSearchResult> results, bool clipped)
        {
            Results = results;
            Clipped = clipped;
        }
    }
}
