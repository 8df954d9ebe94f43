using System.Collections.Generic;
using VideoOS.Platform.AccessControl.Plugin;
using Norrinix.Configuration;

namespace Norrinix.Plugin
{
  /// <summary>
  /// The entry point the host loads: it describes the system's properties and creates systems.
  /// </summary>
  public class NorrinixACPlugin : ACPlugin
  {
    public override string Name => "Norrinix";

    public override IEnumerable<ACPropertyDefinition> GetPropertyDefinitions()
    {
      return NorrinixSystemProperties.PropertyDefinitions;
    }

    public override ACPropertyValidationResult ValidateProperties(IEnumerable<ACProperty> properties)
    {
      return NorrinixSystemProperties.ValidateProperties(properties);
    }

    public override ACSystem GenerateAccessControlSystem()
    {
      return new NorrinixSystem();
    }
  }
}
