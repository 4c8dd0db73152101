// Working replacement for the item-registration library (PEAKLib.Core, PEAKLib.Items): registering
// an item really adds it to the game's item catalog and to the resources, so it spawns by name like
// any item.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Zorro.Core;

namespace PEAKLib.Core
{
    /// <summary>The mod that owns registered content, one per plugin.</summary>
    public sealed class ModDefinition
    {
        static readonly Dictionary<string, ModDefinition> mods = new();

        ModDefinition(string id) => Id = id;

        public string Id { get; }

        public static ModDefinition GetOrCreate(PluginInfo info)
        {
            string id = info.Metadata.GUID;
            if (!mods.TryGetValue(id, out ModDefinition mod)) mods[id] = mod = new ModDefinition(id);
            return mod;
        }
    }
}

namespace PEAKLib.Items
{
    using PEAKLib.Core;

    public sealed class ItemContent
    {
        public ItemContent(Item item) => Item = item;

        public Item Item { get; }

        /// <summary>Adds the item to the catalog and the resources under its object's name.</summary>
        public void Register(ModDefinition mod)
        {
            ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
            if (!database.Objects.Contains(Item)) database.Objects.Add(Item);
            Resources.Register(Item.gameObject.name, Item.gameObject);
        }
    }
}
