// The game stand-in and the four plug-ins, started once as the game does: the plug-ins keep static
// state and Harmony patches once per process, so the tests share one world and run one at a time.
// Each test starts from a calm world: no other creatures or objects, the player whole and still.
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class World {
    protected static readonly string Root = Directory.CreateTempSubdirectory("program-tests").FullName;
    protected static Player P => Player.m_localPlayer;

    static World() {
        Directory.SetCurrentDirectory(Root);
        Paths.GameRootPath = Root;
        Paths.BepInExRootPath = Path.Combine(Root, "BepInEx");
        Paths.PluginPath = System.AppContext.BaseDirectory;
        Chainloader.LoadPlugins(Paths.PluginPath);
        Game.Start();
    }

    protected World() {
        foreach (Character c in Character.GetAllCharacters().Where(c => c != P)) Object.DestroyImmediate(c.gameObject);
        foreach (Destructible d in Object.FindObjectsOfType<Destructible>()) Object.DestroyImmediate(d.gameObject);
        P.m_health = P.m_maxHealth;
        P.m_lookDir = new Vector3(0f, 0f, 1f);
        P.GetComponent<Rigidbody>().velocity = Vector3.zero;
        P.m_skillLevels.Clear();
        ZoneSystem.instance = new ZoneSystem();
        Chat.instance.m_focused = false;
        LanrovanPassives.Plugin.AwakeningActive = LanrovanPassives.Plugin.FirstPersonMode = false;
        LanrovanPassives.Plugin.CooldownTimer = 0f;
        JalviRa.Plugin.CurrentMag = JalviRa.Plugin.MagCapacity;
        JalviRa.Plugin.IsReloading = false;
        Frame();
        LanrovanLineage.Plugin.ActiveLine = LanrovanLineage.Bloodline.None;
        LanrovanLineage.Plugin.LockedEra = 0;
        LanrovanLineage.Plugin.SpecialCooldown = 0f;
        LanrovanLineage.Plugin.WheelOpen = false;
        DalmeDex.Plugin.KickCooldown = 0f;
        DalmeDex.Plugin.BladeIgnited = true;
        Engine.Output.Clear();
    }

    /// <summary>One frame of the given length with the given keys pressed.</summary>
    protected static void Frame(float seconds = 0.02f, params KeyCode[] keys) {
        foreach (KeyCode k in keys) Input.PressKey(k);
        Time.deltaTime = seconds;
        Engine.RunFrame();
    }

    protected static void Press(KeyCode key) => Frame(0.02f, key);
    protected static Character Spawn(float x, float z, bool tamed = false, string item = null) => Game.Spawn("Boar", new Vector3(x, 0f, z), tamed, item).GetComponent<Character>();
    protected static Transform Hand => HandOf(P);
    protected static Transform HandOf(Component body) => body.GetComponentsInChildren<Transform>(true).First(t => t.name == "RightHand_Attach");
    protected static ItemDrop.ItemData Prefab(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;
    protected static string Needs(string item) => string.Join(", ", ObjectDB.instance.m_recipes.Single(r => r.m_item.name == item).m_resources.Select(r => $"{r.m_resItem} {r.m_amount} {r.m_recover}"));
    protected static float[] Round(params float[] values) => values.Select(v => System.MathF.Round(v, 2)).ToArray();
    protected static string[] Labels => GUI.Drawn.Where(d => d.text != null).Select(d => d.text).ToArray();
}
