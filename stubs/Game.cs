// Stand-in for the game itself (global namespace), not the game: characters, items, attacks, skills,
// world keys, UI state and the camera as plain bookkeeping with the members the plug-ins call, and the
// game's start, spawns and item handling that a host uses. No animation, physics or networking.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

public interface IDestructible { void Damage(HitData hit); }

public class HitData {
    public struct DamageTypes {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison;

        public void Modify(float multiplier) {
            m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier;
        }

        public void Add(DamageTypes other, float times) {
            m_blunt += other.m_blunt * times; m_slash += other.m_slash * times; m_pierce += other.m_pierce * times;
            m_chop += other.m_chop * times; m_pickaxe += other.m_pickaxe * times; m_fire += other.m_fire * times;
            m_frost += other.m_frost * times; m_lightning += other.m_lightning * times; m_poison += other.m_poison * times;
        }

        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_staggerMultiplier = 1f;
    Character m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour, IDestructible {
    static readonly List<Character> s_characters = new List<Character>();
    public float m_health = 1000f, m_maxHealth = 1000f, m_jumpForce = 8f;
    public bool m_tamed;
    public Vector3 m_lookDir = new Vector3(0f, 0f, 1f);

    void Awake() { s_characters.Add(this); }

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c).ToList();
    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => m_tamed;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public void Heal(float hp, bool showText = true) => m_health = Mathf.Min(m_maxHealth, m_health + hp);
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetVelocity() => GetComponent<Rigidbody>().velocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump() {
        Rigidbody body = GetComponent<Rigidbody>();
        body.velocity = new Vector3(body.velocity.x, m_jumpForce, body.velocity.z);
    }

    /// <summary>Health falls by the hit's total.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= hit.GetTotalDamage(); }
}

public class Humanoid : Character {
    readonly Inventory m_inventory = new Inventory();
    ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>Holds the item and puts a copy of its prefab under the right hand.</summary>
    public void EquipItem(ItemDrop.ItemData item) {
        m_rightItem = item;
        Transform hand = GetComponentsInChildren<Transform>(true).First(t => t.name == "RightHand_Attach");
        foreach (Transform held in Enumerable.Range(0, hand.childCount).Select(hand.GetChild).ToList()) DestroyImmediate(held.gameObject);
        Instantiate(item.m_dropPrefab, hand).SetActive(true);
    }

    public bool StartAttack() => m_rightItem != null && m_rightItem.m_shared.m_attack.Clone().Start(this, m_rightItem);
}

public class Player : Humanoid {
    public static Player m_localPlayer;
    public string m_playerName = "Player";
    public float m_maxCarryWeight = 300f, m_bodyArmor, m_baseHP = 25f, m_baseStamina = 50f;
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();

    public void Message(MessageHud.MessageType type, string msg) => Engine.Report("[" + type + "] " + msg);
    public string GetPlayerName() => m_playerName;
    public float GetSkillLevel(Skills.SkillType skill) => m_skillLevels.TryGetValue(skill, out float level) ? level : 0f;
    public void RaiseSkill(Skills.SkillType skill, float factor = 1f) => m_skillLevels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + factor * Skills.GetIncreaseStep(skill));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor() => m_bodyArmor;
    /// <summary>No food is eaten in this stand-in, so the base values are the totals.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr) { hp = m_baseHP; stamina = m_baseStamina; eitr = 0f; }
    /// <summary>No equipment changes speed in this stand-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor() => 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f;
}

public class Skills {
    public enum SkillType { None, Swords, Bows, Crossbows }
    static readonly Dictionary<SkillType, (string name, float step)> s_added = new Dictionary<SkillType, (string, float)>();
    public static void Register(SkillType type, string name, float increaseStep) => s_added[type] = (name, increaseStep);
    public static float GetIncreaseStep(SkillType type) => s_added.TryGetValue(type, out var s) ? s.step : 1f;
    public static string GetName(SkillType type) => s_added.TryGetValue(type, out var s) ? s.name : type.ToString();
    public static SkillType Find(string name) => s_added.Keys.Concat(System.Enum.GetValues<SkillType>()).First(t => GetName(t) == name);
}

public class Inventory {
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void RemoveOneItem(ItemDrop.ItemData item) { if (--item.m_stack <= 0) m_inventory.Remove(item); }
    public ItemDrop.ItemData GetAmmoItem(string ammoType) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == ammoType);
}

public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData = new ItemData();

    /// <summary>A copied prefab gets its own item data and shared data.</summary>
    internal override Component CopyFor(GameObject owner) {
        ItemDrop copy = (ItemDrop)base.CopyFor(owner);
        copy.m_itemData = m_itemData.Clone();
        copy.m_itemData.m_shared = m_itemData.m_shared.Clone();
        return copy;
    }

    public class ItemData {
        public enum ItemType { Weapon, Ammo }
        public SharedData m_shared = new SharedData();
        public int m_quality = 1, m_stack = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>The damages plus the per-level damages for each quality level above the first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }

        public class SharedData {
            public string m_name = "", m_description = "", m_ammoType = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public int m_maxQuality = 1, m_maxStackSize = 1;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Sprite[] m_icons = new Sprite[0];

            public SharedData Clone() {
                SharedData copy = (SharedData)MemberwiseClone();
                copy.m_attack = m_attack.Clone();
                return copy;
            }
        }
    }
}

public class Attack {
    public bool m_bowDraw, m_requiresReload;
    public float m_projectileVel, m_projectileVelMin;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>With an ammo type, takes one matching ammo item and fires; else hits characters in
    /// front within 3 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon) {
        m_character = character;
        m_weapon = weapon;
        if (weapon.m_shared.m_ammoType.Length > 0) {
            ItemDrop.ItemData ammo = character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
            if (ammo == null) return false;
            character.GetInventory().RemoveOneItem(ammo);
            FireProjectileBurst();
            return true;
        }
        foreach (Character target in Targets().Where(c => Vector3.Distance(c.transform.position, character.transform.position) <= 3f && Angle(c) <= 60f)) Hit(target);
        return true;
    }

    /// <summary>The shot hits the nearest character within 5 degrees of the look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FireProjectileBurst() {
        Character target = Targets().Where(c => Angle(c) <= 5f).OrderBy(c => Vector3.Distance(c.transform.position, m_character.transform.position)).FirstOrDefault();
        if (target != null) Hit(target);
    }

    IEnumerable<Character> Targets() => Character.GetAllCharacters().Where(c => c != m_character && !c.IsDead());
    float Angle(Character c) => Vector3.Angle(m_character.GetLookDir(), c.transform.position - m_character.transform.position);

    void Hit(Character target) {
        HitData hit = new HitData { m_damage = m_weapon.GetDamage(m_weapon.m_quality, 0f), m_point = target.transform.position, m_dir = m_character.GetLookDir() };
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }
}

public class Recipe {
    public class Requirement { public string m_resItem; public int m_amount; public bool m_recover; }
    public ItemDrop m_item;
    public string m_craftingStation;
    public int m_minStationLevel, m_amount;
    public Requirement[] m_resources;
}

public class ObjectDB {
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly List<Recipe> m_recipes = new List<Recipe>();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class Piece : MonoBehaviour { }

/// <summary>A tree or rock: breaks when its health reaches zero.</summary>
public class Destructible : MonoBehaviour, IDestructible {
    public float m_health = 1000f;
    public void Damage(HitData hit) {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) DestroyImmediate(gameObject);
    }
}

public class ZoneSystem {
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

public class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }

// Open windows and text fields: all closed until the host opens one.
public class Chat : MonoBehaviour { public static Chat instance; public bool m_focused; public bool HasFocus() => m_focused; }
public static class TextInput { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class Minimap { public static bool s_inTextInput; public static bool InTextInput() => s_inTextInput; }
public static class Console { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class StoreGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class InventoryGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class Menu { public static bool s_visible; public static bool IsVisible() => s_visible; }

/// <summary>Places the camera behind the local player, at a distance the wheel changes within the limits.</summary>
public class GameCamera : MonoBehaviour {
    public float m_minDistance, m_maxDistance, m_distance = 4f;

    void Awake() { m_minDistance = 1f; m_maxDistance = 6f; }
    void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCamera(float dt) {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        m_distance = Mathf.Clamp(m_distance - Input.GetAxis("Mouse ScrollWheel") * 10f, m_minDistance, m_maxDistance);
        transform.position = p.transform.position + Vector3.up * 2f - p.GetLookDir() * m_distance;
        transform.rotation = Quaternion.LookRotation(p.GetLookDir(), Vector3.up);
    }
}

/// <summary>The game's start and the world changes a host makes: spawns and items.</summary>
public static class Game {
    public static void Start() {
        ZoneSystem.instance = new ZoneSystem();
        Chat.instance = new GameObject("Chat").AddComponent<Chat>();
        ObjectDB.instance = new ObjectDB();
        AddItem("BoltBone", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.None, "$ammo_bolts", new HitData.DamageTypes { m_pierce = 32f }, 100);
        AddItem("CrossbowArbalest", ItemDrop.ItemData.ItemType.Weapon, Skills.SkillType.Crossbows, "$ammo_bolts", new HitData.DamageTypes { m_pierce = 120f }, 1).m_attack.m_requiresReload = true;
        AddItem("SwordBronze", ItemDrop.ItemData.ItemType.Weapon, Skills.SkillType.Swords, "", new HitData.DamageTypes { m_slash = 35f }, 1);
        PrefabManager.RaiseVanillaPrefabsAvailable();

        GameObject body = new GameObject("Player");
        body.AddComponent<Rigidbody>();
        body.AddComponent<Collider>();
        Model(body);
        Player.m_localPlayer = body.AddComponent<Player>();

        GameObject camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>().fieldOfView = 65f;
        camera.AddComponent<GameCamera>();
    }

    static ItemDrop.ItemData.SharedData AddItem(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, string ammoType, HitData.DamageTypes damages, int maxStack) {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<MeshRenderer>();
        ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type; shared.m_skillType = skill; shared.m_ammoType = ammoType; shared.m_damages = damages;
        shared.m_maxStackSize = maxStack; shared.m_maxQuality = type == ItemDrop.ItemData.ItemType.Weapon ? 4 : 1;
        shared.m_icons = new[] { new Sprite { name = name } };
        ObjectDB.instance.m_items.Add(prefab);
        return shared;
    }

    /// <summary>A skinned model with both hands' attach points.</summary>
    static void Model(GameObject body) {
        GameObject model = new GameObject("Visual");
        model.transform.SetParent(body.transform, false);
        model.AddComponent<SkinnedMeshRenderer>();
        new GameObject("RightHand_Attach").transform.SetParent(model.transform, false);
        new GameObject("LeftHand_Attach").transform.SetParent(model.transform, false);
    }

    static ItemDrop.ItemData Item(string itemName) {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return item;
    }

    /// <summary>Tree and Rock make a destructible, Piece a built piece, Raft an object so named;
    /// any other name a creature with a model, holding the item if one is named.</summary>
    public static GameObject Spawn(string name, Vector3 position, bool tamed, string item = null) {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<Collider>();
        if (name is "Tree" or "Rock" or "Piece" or "Raft") {
            go.AddComponent<Destructible>();
            if (name == "Piece") go.AddComponent<Piece>();
        } else {
            go.AddComponent<Rigidbody>();
            Model(go);
            Humanoid creature = go.AddComponent<Humanoid>();
            creature.m_tamed = tamed;
            if (item != null) creature.EquipItem(Item(item));
        }
        return go;
    }

    /// <summary>Puts an item from ObjectDB into the player's inventory, a full stack, and equips it
    /// if it is a weapon.</summary>
    public static ItemDrop.ItemData Give(Player player, string itemName) {
        ItemDrop.ItemData item = Item(itemName);
        item.m_stack = item.m_shared.m_maxStackSize;
        player.GetInventory().AddItem(item);
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Weapon) player.EquipItem(item);
        return item;
    }
}
