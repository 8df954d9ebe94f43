/*
 * Ties one Norrinix server to the host. Init builds a single properties object and a single client
 * on it, then six managers that share that client; the configuration and credential holder
 * managers also get the properties. SetProperties changes that shared properties object in place,
 * so Init must have run first. Close shuts four managers first and the client last. The managers
 * are exposed twice: as framework base types for the host, and as their own types through ISystem.
 */
using System.Collections.Generic;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using Norrinix.Client;
using Norrinix.Configuration;
using Norrinix.Managers;

namespace Norrinix.Plugin
{
  /// <summary>
  /// One Norrinix server as the host sees it: one client on the system's properties, shared by
  /// the six managers.
  /// </summary>
  class NorrinixSystem : ACSystem, ISystem
  {
    private NorrinixSystemProperties _systemProperties;
    private NorrinixClient _client;
    private NorrinixCommandManager _commandManager;
    private NorrinixConfigurationManager _configurationManager;
    private NorrinixConnectionManager _connectionManager;
    private NorrinixCredentialHolderManager _credentialHolderManager;
    private NorrinixEventManager _eventManager;
    private NorrinixStateManager _stateManager;

    public override void Init(ACConfiguration configuration)
    {
      _systemProperties = new NorrinixSystemProperties();
      // The client is handed the properties object before any values are set in it; later
      // SetProperties calls change this same object.
      _client = new NorrinixClient(_systemProperties);
      _commandManager = new NorrinixCommandManager(_client);
      // The stored configuration goes only to the configuration manager, which takes the server id
      // from it.
      _configurationManager = new NorrinixConfigurationManager(_systemProperties, _client, configuration);
      _connectionManager = new NorrinixConnectionManager(_client);
      _credentialHolderManager = new NorrinixCredentialHolderManager(_systemProperties, _client);
      _eventManager = new NorrinixEventManager(_client);
      _stateManager = new NorrinixStateManager(_client);
    }

    public override void SetProperties(IEnumerable<ACProperty> properties)
    {
      _systemProperties.UpdateProperties(properties);
    }

    public override void Close()
    {
      // Only these four managers have a Close; the state manager's Close removes its handlers from
      // the client. The client is closed only after all four.
      _connectionManager.Close();
      _credentialHolderManager.Close();
      _eventManager.Close();
      _stateManager.Close();
      _client.Close();
    }

    public override ACCommandManager CommandManager => _commandManager;
    public override ACConfigurationManager ConfigurationManager => _configurationManager;
    public override ACConnectionManager ConnectionManager => _connectionManager;
    public override ACCredentialHolderManager CredentialHolderManager => _credentialHolderManager;
    public override ACEventManager EventManager => _eventManager;
    public override ACStateManager StateManager => _stateManager;

    /// <summary>
    /// Explicit ISystem members return the concrete manager types for code that needs more than the
    /// framework base types, without changing what the host sees through the overrides above.
    /// </summary>
    NorrinixCommandManager ISystem.CommandManager => _commandManager;
    NorrinixConfigurationManager ISystem.ConfigurationManager => _configurationManager;
    NorrinixConnectionManager ISystem.ConnectionManager => _connectionManager;
    NorrinixCredentialHolderManager ISystem.CredentialHolderManager => _credentialHolderManager;
    NorrinixEventManager ISystem.EventManager => _eventManager;
    NorrinixStateManager ISystem.StateManager => _stateManager;
  }
}
