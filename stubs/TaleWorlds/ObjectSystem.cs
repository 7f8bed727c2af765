// Stands in for the game: TaleWorlds.ObjectSystem, only the members the CustomTroop mod calls,
// and the reading of the game's XML files into objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace TaleWorlds.ObjectSystem
{
    public class MBObjectBase
    {
        public string StringId { get; set; }

        internal virtual void Deserialize(MBObjectManager objectManager, XElement node) { }
    }

    /// <summary>
    /// Keeps the game's objects by type and id, in the order they were registered.
    /// </summary>
    public class MBObjectManager
    {
        private static readonly Dictionary<string, Type> NodeTypes = new Dictionary<string, Type>
        {
            { "Skill", typeof(SkillObject) }, { "Item", typeof(ItemObject) }, { "Culture", typeof(CultureObject) },
            { "BodyProperty", typeof(MBBodyProperty) }, { "NPCCharacter", typeof(CharacterObject) }
        };

        private readonly List<MBObjectBase> _objects = new List<MBObjectBase>();

        public static MBObjectManager Instance { get; internal set; }

        public T GetObject<T>(string objectName) where T : MBObjectBase => (T)GetObject(typeof(T), objectName);

        internal MBObjectBase GetObject(Type type, string objectName) => _objects.FirstOrDefault(o => type.IsInstanceOfType(o) && o.StringId == objectName);

        public T CreateObject<T>(string objectName) where T : MBObjectBase, new() => (T)RegisterObject(new T { StringId = objectName });

        internal MBObjectBase RegisterObject(MBObjectBase obj)
        {
            _objects.Add(obj);
            return obj;
        }

        public MBList<T> GetObjectTypeList<T>() where T : MBObjectBase => new MBList<T>(_objects.OfType<T>());

        /// <summary>
        /// Registers every object the file defines first, then reads each, so that references
        /// such as "NPCCharacter.x" may point forward.
        /// </summary>
        internal void LoadXml(XDocument doc)
        {
            var nodes = doc.Root.Descendants().Where(e => NodeTypes.ContainsKey(e.Name.LocalName) && e.Attribute("id") != null).ToList();
            var created = nodes.Select(n =>
            {
                var obj = (MBObjectBase)Activator.CreateInstance(NodeTypes[n.Name.LocalName]);
                obj.StringId = n.Attribute("id").Value;
                return RegisterObject(obj);
            }).ToList();
            for (int i = 0; i < nodes.Count; i++)
            {
                created[i].Deserialize(this, nodes[i]);
            }
        }

        /// <summary>
        /// Reads a reference written as "Type.id".
        /// </summary>
        internal T ReadObjectReference<T>(XAttribute attribute) where T : MBObjectBase =>
            attribute == null ? null : GetObject<T>(attribute.Value.Substring(attribute.Value.IndexOf('.') + 1));
    }
}
