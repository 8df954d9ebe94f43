using Norrinix.Resources;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform.AccessControl.Plugin;

namespace Norrinix.Configuration
{
    /// <summary>
    /// Connection settings for the access control system and their definitions shown in the
    /// platform's configuration UI.
    /// </summary>
    internal class NorrinixSystemProperties
    {
        // Defines the basic installation properties an administrator needs to
        // fill in to access or install (add new) the AC system.
        private static class Keys
        {
            /// <summary>
            /// These keys must match the keys in the property definitions below, or validation and
            /// updates will ignore the property.
            /// </summary>
            public const string Address = "ACAddress";
            public const string Port = "ACPort";
            public const string Username = "ACUsername";
            public const string Password = "ACPassword";
        }

        /// <summary>
        /// Basic AC system properties consisting of and localized user friendly names of the properties and the text on
        /// a button for checking AC system properties.
        /// </summary>
        private static List<ACPropertyDefinition> _propertyDefinitions = new List<ACPropertyDefinition>
            {
                new ACPropertyDefinition(Keys.Address, StringResources.ACAddress, "localhost", 0, false, StringResources.ACAddressTooltip, "StringType"),
                new ACPropertyDefinition(Keys.Port, StringResources.ACPort, "3308", 0, false, StringResources.ACPortTooltip, "IntType", new [] {new ACProperty("IntTypeMinValue", "1"), new ACProperty("IntTypeMaxValue", "65535") }),
                new ACPropertyDefinition(Keys.Username, StringResources.ACUsername, "Administrator", 0, false, StringResources.ACUsernameTooltip, "StringType"),
                new ACPropertyDefinition(Keys.Password, StringResources.ACPassword, "", 0, false, StringResources.ACPasswordTooltip, "PasswordStringType")
            };

        public string Address { get; private set; }
        public int Port { get; private set; }
        public string AdminUser { get; private set; }
        public string AdminPassword { get; private set; }

        /// <summary>
        /// Exposed as IEnumerable so callers cannot add to the shared static list.
        /// </summary>
        public static IEnumerable<ACPropertyDefinition> PropertyDefinitions => _propertyDefinitions;

        /// <summary>
        /// Method for validation of configuration properties
        /// </summary>
        /// <param name="properties">properties from details tab in AccessControl-UserInterface to validate</param>
        /// <returns>ACPropertyValidationResult which describes the result of the properties check</returns>
        public static ACPropertyValidationResult ValidateProperties(IEnumerable<ACProperty> properties)
        {
            foreach (var property in properties)
            {
                var def = _propertyDefinitions.FirstOrDefault(propDef => propDef.Key == property.Key);
                if (def != null)
                {
                    switch (property.Key)
                    {
                        case Keys.Address:
                        case Keys.Username:
                            if (string.IsNullOrWhiteSpace(property.Value))
                            {
                                return new ACPropertyValidationResult(property.Key, $"{def.DisplayName} cannot be empty.");
                            }
                            break;
                    }
                }
            }
            // No error
            return new ACPropertyValidationResult();
        }

        /// <summary>
        /// Keys not present leave the previous values in place, so a partial list updates only
        /// those fields.
        /// </summary>
        public void UpdateProperties(IEnumerable<ACProperty> properties)
        {
            foreach (var property in properties)
            {
                switch (property.Key)
                {
                    case Keys.Address:
                        Address = property.Value;
                        break;
                    case Keys.Port:
                        // A non-numeric port is silently ignored and the old port kept.
                        if (int.TryParse(property.Value, out int port))
                        {
                            Port = port;
                        }
                        break;
                    case Keys.Username:
                        AdminUser = property.Value;
                        break;
                    case Keys.Password:
                        AdminPassword = property.Value;
                        break;
                }
            }
        }
    }
}
