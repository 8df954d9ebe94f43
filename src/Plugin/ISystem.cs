/*
 * Declares the six read-only manager properties that a plugin system object exposes, one for each
 * manager class in the Managers namespace.
 */
using Norrinix.Managers;

namespace Norrinix.Plugin
{
  internal interface ISystem
  {
    NorrinixCommandManager CommandManager { get; }
    NorrinixConfigurationManager ConfigurationManager { get; }
    NorrinixConnectionManager ConnectionManager { get; }
    NorrinixCredentialHolderManager CredentialHolderManager { get; }
    NorrinixEventManager EventManager { get; }
    NorrinixStateManager StateManager { get; }
  }
}
