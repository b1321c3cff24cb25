// Stand-in for the Jotunn modding library, not the library itself: the configs, managers and custom
// item that the plug-ins use, joining skills and items to the game stand-in. The version check between
// game peers needs a server and is not rebuilt: the attribute only holds its settings.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn {
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils {
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute {
        public CompatibilityLevel EnforceModOnClients;
        public VersionStrictness EnforceSameVersion;
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }
}

namespace Jotunn.Configs {
    public class SkillConfig { public string Identifier, Name, Description; public float IncreaseStep = 1f; }
    public class RequirementConfig { public string Item; public int Amount = 1; public bool Recover; }

    public class ItemConfig {
        public string Name, Description, CraftingStation;
        public int MinStationLevel = 1, Amount = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public static class CraftingStations { public const string Workbench = "piece_workbench"; }
}

namespace Jotunn.Entities {
    /// <summary>A copy of the base prefab under a new name, with its own item data and a recipe.</summary>
    public class CustomItem {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;
        public Recipe Recipe;

        public CustomItem(string name, string basePrefabName, ItemConfig config) {
            ItemPrefab = Object.Instantiate(Managers.PrefabManager.Instance.GetPrefab(basePrefabName));
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = config.Name;
            ItemDrop.m_itemData.m_shared.m_description = config.Description;
            Recipe = new Recipe {
                m_item = ItemDrop, m_craftingStation = config.CraftingStation, m_minStationLevel = config.MinStationLevel, m_amount = config.Amount,
                m_resources = config.Requirements.Select(r => new Recipe.Requirement { m_resItem = r.Item, m_amount = r.Amount, m_recover = r.Recover }).ToArray()
            };
        }
    }
}

namespace Jotunn.Managers {
    public class SkillManager {
        public static SkillManager Instance { get; } = new SkillManager();
        readonly Dictionary<string, Skills.SkillType> added = new Dictionary<string, Skills.SkillType>();

        /// <summary>A new skill type, the same for the same Identifier, numbered after the game's own.</summary>
        public Skills.SkillType AddSkill(SkillConfig config) {
            if (!added.TryGetValue(config.Identifier, out Skills.SkillType type)) {
                type = (Skills.SkillType)(1000 + added.Count);
                added[config.Identifier] = type;
                Skills.Register(type, config.Name, config.IncreaseStep);
            }
            return type;
        }
    }

    public class PrefabManager {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event System.Action OnVanillaPrefabsAvailable;
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public GameObject GetPrefab(string name) => ObjectDB.instance.GetItemPrefab(name);
    }

    public class ItemManager {
        public static ItemManager Instance { get; } = new ItemManager();
        public bool AddItem(CustomItem item) {
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ObjectDB.instance.m_recipes.Add(item.Recipe);
            return true;
        }
    }
}
