// Stand-in for the game's item registry and item definitions (Il2CppScheduleOne, .Core.Items.Framework, .ItemFramework, .ObjectScripts).
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition of the game, by id.</summary>
    public class Registry : Singleton<Registry>
    {
        private readonly Il2CppSystem.Collections.Generic.List<ItemDefinition> _items = new();

        public void AddToRegistry(ItemDefinition item) => _items.Add(item);

        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems() => _items;

        /// <summary>The item with that id (case ignored), or null; throws without a registry.</summary>
        public static ItemDefinition GetItem(string ID)
        {
            foreach (var item in Instance._items)
                if (string.Equals(item.ID, ID, StringComparison.OrdinalIgnoreCase)) return item;
            return null;
        }
    }
}

namespace Il2CppScheduleOne.Core.Items.Framework
{
    /// <summary>An item's definition asset.</summary>
    public class ItemDefinition : UnityEngine.Object
    {
        public string ID;
        public string Name;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    /// <summary>An item that can be built: the prefab it places.</summary>
    public class BuildableItemDefinition : ItemDefinition
    {
        public BuildableItem BuiltItem;
    }

    /// <summary>One item in an inventory.</summary>
    public class ItemInstance : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    /// <summary>A station whose state hangs on the game's systems.</summary>
    public class DryingRack : BuildableItem
    {
    }
}
