// The host's part and no more: loads the Norrinix plug-in through the host's API as the video
// management host would, prints what the plug-in reports, and lets a person drive every job with
// typed commands. It is not the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Norrinix.Plugin;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;

namespace NorrinixHost
{
    /// <summary>
    /// Runs one Norrinix access control system from the command line. It turns key=value arguments
    /// into properties and prints the plug-in's property definitions. It validates the properties
    /// before creating the system, then calls Init, SetProperties, subscribes the print handlers
    /// and only then connects, so the first connection and state changes are printed. After that,
    /// each typed line goes to one manager call until input ends or "quit" is typed, and the system
    /// is closed on the way out with exit code 0. Refused properties end the program with exit code
    /// 1 before any system exists.
    /// </summary>
    static class Program
    {
        private const int SearchLimit = 100;

        /// <summary>
        /// Takes the system's properties as key=value arguments, e.g. ACAddress=127.0.0.1 ACPort=3308.
        /// </summary>
        static int Main(string[] args)
        {
            // Each argument is split at its first '=' only, so a value may itself hold '='. For
            // example "ACPassword=a=b" gives key ACPassword and value "a=b". An argument with no
            // '=' gives its whole text as the key with an empty value.
            var properties = args.Select(a => a.Split(new[] { '=' }, 2))
                                 .Select(kv => new ACProperty(kv[0], kv.Length > 1 ? kv[1] : "")).ToList();
            ACPlugin plugin = new NorrinixACPlugin();
            Console.WriteLine("plug-in " + plugin.Name);
            foreach (var d in plugin.GetPropertyDefinitions())
                Console.WriteLine($"  property {d.Key}: {d.DisplayName} [{d.ValueType}, default \"{d.DefaultValue}\"] {d.Tooltip}");
            var validation = plugin.ValidateProperties(properties);
            if (!validation.IsValid)
            {
                Console.WriteLine($"properties refused ({validation.Key}): {validation.ErrorText}");
                return 1;
            }

            var system = plugin.GenerateAccessControlSystem();
            // Passing null means there is no stored configuration, so
            // NorrinixConfigurationManager's constructor gives the client a fresh Guid as server
            // id on every run.
            system.Init(null);
            // Must come after Init: Init creates the properties object that SetProperties updates,
            // and the client and managers already hold that same object.
            system.SetProperties(properties);
            system.ConnectionManager.ConnectionStateChanged += connected => Console.WriteLine(connected ? "connected" : "disconnected");
            system.ConfigurationManager.FetchConfigurationStatusChanged += PrintConfiguration;
            system.StateManager.StatesChanged += states => PrintStates("state changed", states);
            system.EventManager.EventsOccurred += PrintEvents;
            // A null id list means every credential holder is invalidated, not just some.
            system.CredentialHolderManager.CredentialHoldersInvalidated += ids =>
                Console.WriteLine("credential holders invalidated: " + (ids == null ? "all" : string.Join(", ", ids)));
            system.ConnectionManager.Connect();

            string line;
            // ReadLine returns null at end of input, which ends the loop just like "quit" does;
            // surrounding spaces around "quit" are ignored.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A blank line splits into no fields, so FirstOrDefault gives null and the default
                // branch prints the help. So does a known word with the wrong number of fields,
                // because of the when guards.
                switch (f.FirstOrDefault())
                {
                    case "config":
                        system.ConfigurationManager.StartFetchConfiguration();
                        break;
                    case "states":
                        PrintStates("state", system.StateManager.GetStates(f.Skip(1)));
                        break;
                    case "cmd" when f.Length == 3:
                        var result = system.CommandManager.ExecuteCommand(f[1], f[2], Environment.UserName);
                        Console.WriteLine(result.Success ? "command done" : "command failed: " + result.ErrorText);
                        break;
                    case "holder" when f.Length == 2:
                        PrintHolder(system.CredentialHolderManager.GetCredentialHolder(f[1]));
                        break;
                    case "search" when f.Length <= 3:
                        // Both arguments are optional. "search" alone passes null text and
                        // SearchLimit; "search Ann" passes "Ann" and 100; "search Ann 5" passes
                        // "Ann" and 5.
                        var found = system.CredentialHolderManager.SearchCredentialHolders(f.ElementAtOrDefault(1), f.Length == 3 ? int.Parse(f[2]) : SearchLimit);
                        foreach (var holder in found.Results)
                            Console.WriteLine($"  {holder.Id} {holder.Name}");
                        Console.WriteLine(found.Clipped ? "more holders match than the limit" : "all matching holders shown");
                        break;
                    case "disconnect":
                        system.ConnectionManager.Disconnect();
                        break;
                    case "connect":
                        system.ConnectionManager.Connect();
                        break;
                    default:
                        Console.WriteLine("commands: config | states <id>... | cmd <unitId> <commandTypeId> | holder <CH_n> | search [text] [limit] | disconnect | connect | quit");
                        break;
                }
            }
            system.Close();
            return 0;
        }

        static void PrintConfiguration(ACConfiguration configuration, string errorText)
        {
            // The configuration manager reports failure as a null configuration together with an
            // error text, and success as a configuration with a null text.
            if (configuration == null)
            {
                Console.WriteLine("configuration fetch failed: " + errorText);
                return;
            }
            Console.WriteLine("configuration fetched:");
            foreach (var element in configuration.Elements)
            {
                var line = $"  {element.GetType().Name} {element.Id} \"{element.Name}\"";
                // Units also show their type id and, when they have one, their parent element's
                // id. Categories are added only for categorized types that have at least one.
                if (element is ACUnit unit)
                    line += $" type {unit.TypeId}" + (unit.ParentItemId == null ? "" : " in " + unit.ParentItemId);
                if (element is ACCategorizedType type && type.Categories.Any())
                    line += " [" + string.Join(", ", type.Categories) + "]";
                Console.WriteLine(line);
            }
        }

        static void PrintStates(string title, IEnumerable<ACState> states)
        {
            foreach (var state in states)
                Console.WriteLine($"{title} {state.SourceId}: {string.Join(", ", state.StateTypeIds)} (icon {state.IconKey})");
        }

        static void PrintEvents(IEnumerable<ACEvent> events)
        {
            foreach (var e in events)
                Console.WriteLine($"event {e.TypeId} \"{e.Message}\" on {e.SourceId} at {e.Time:yyyy-MM-dd HH:mm:ss}" +
                                  (e.CredentialHolderIds.Any() ? " holder " + string.Join(", ", e.CredentialHolderIds) : ""));
        }

        static void PrintHolder(ACCredentialHolder holder)
        {
            // A null holder means the id was not found.
            if (holder == null)
            {
                Console.WriteLine("no such credential holder");
                return;
            }
            // The photo is shown only by its pixel size, or "none" when the holder has no image.
            Console.WriteLine($"{holder.Id} {holder.Name}, photo " + (holder.Image == null ? "none" : holder.Image.Width + "x" + holder.Image.Height));
            foreach (var property in holder.Properties)
                Console.WriteLine($"  {property.Key}: {property.Value}");
        }
    }
}
