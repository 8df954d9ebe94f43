// Stand-in for the host's access control SDK: the elements that make up a system's configuration.
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.Platform.AccessControl.Elements
{
    /// <summary>
    /// One element of a configuration, known to the host by its id.
    /// </summary>
    public abstract class ACElement
    {
        public string Id { get; }
        public string Name { get; }

        protected ACElement(string id, string name, string iconKey)
        {
            Id = id;
            Name = name;
        }
    }

    /// <summary>
    /// An event, state, command, server or unit type with the built-in categories that give it
    /// meaning to the host.
    /// </summary>
    public abstract class ACCategorizedType : ACElement
    {
        public IEnumerable<string> Categories { get; }

        protected ACCategorizedType(string id, string name, string iconKey, string description, IEnumerable<string> categories)
            : base(id, name, iconKey)
        {
            Categories = categories ?? Enumerable.Empty<string>();
        }
    }

    public class ACEventType : ACCategorizedType
    {
        public ACEventType(string id, string name, string iconKey = null, string description = null, IEnumerable<string> categories = null)
            : base(id, name, iconKey, description, categories) { }
    }

    public class ACStateType : ACCategorizedType
    {
        public ACStateType(string id, string name, string iconKey, string description = null, IEnumerable<string> categories = null)
            : base(id, name, iconKey, description, categories) { }
    }

    public class ACCommandType : ACCategorizedType
    {
        public ACCommandType(string id, string name, string iconKey, string description = null, IEnumerable<string> categories = null)
            : base(id, name, iconKey, description, categories) { }
    }

    /// <summary>
    /// The state, command and event type ids say what an instance of this type can report and do.
    /// </summary>
    public class ACServerType : ACCategorizedType
    {
        public ACServerType(string id, string name, string iconKey, string description, IEnumerable<string> categories,
                            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, description, categories) { }
    }

    public class ACUnitType : ACCategorizedType
    {
        public ACUnitType(string id, string name, string iconKey, string description, IEnumerable<string> categories,
                          IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, description, categories) { }
    }

    public class ACServer : ACElement
    {
        public ACServer(string id, string name, string iconKey, string typeId = null)
            : base(id, name, iconKey) { }
    }

    /// <summary>
    /// A door, access point or other unit; a null parent puts it directly under the server.
    /// </summary>
    public class ACUnit : ACElement
    {
        public string TypeId { get; }
        public string ParentItemId { get; }

        public ACUnit(string id, string name, string iconKey, string typeId = null, string parentItemId = null, IEnumerable<string> unsupportedCommandIds = null)
            : base(id, name, iconKey)
        {
            TypeId = typeId;
            ParentItemId = parentItemId;
        }
    }

    /// <summary>
    /// Everything a system hands the host in one fetch: types, the server and its units.
    /// </summary>
    public class ACConfiguration
    {
        public IEnumerable<ACElement> Elements { get; }

        public ACConfiguration(IEnumerable<ACElement> elements)
        {
            Elements = elements.ToList();
        }
    }
}
