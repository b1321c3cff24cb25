/*
 * A Valheim mod plugin for the local player. On load it copies any model and settings files it
 * finds under the plugin folder into an EnhancedValheimVRM folder under two roots, then applies
 * the Harmony patches below. Each frame it reads the F and G keys, keeps a timed "awakening" whose
 * length, size and damage grow with the number of boss global keys set, damages nearby objects
 * while the player moves, blends character mesh scale, and draws a banner. The patch classes read
 * the static AwakeningActive and FirstPersonMode fields to boost carry weight, armor, speed,
 * jumps, weapon damage, resistances and the camera.
 */
using BepInEx;
using UnityEngine;
using HarmonyLib;
using System.Collections.Generic;

namespace LanrovanPassives {
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin {
        public const string PluginGUID = "com.cysatro.dragopassives";
        public const string PluginName = "Lanrovan Passives, First-Person & Awakening";
        public const string PluginVersion = "1.6.0";

        /// <summary>
        /// Counts how many of the seven listed global keys are set, so the result runs from 0 to 7,
        /// and is 0 before the zone system exists.
        /// </summary>
        public static int BossesDefeated() {
            if (ZoneSystem.instance == null) return 0;
            string[] bosses = new string[] {
                "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
                "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
            };
            int count = 0;
            foreach (var key in bosses) {
                if (ZoneSystem.instance.GetGlobalKey(key)) count++;
            }
            return count;
        }

        private void Awake() {
            try {
                // The directory containing the BepInEx root and the game root are both targets.
                // Each file name is searched through all plugin subfolders, and every match
                // overwrites the same destination, so the last match found wins.
                string bepInRoot = System.IO.Path.GetDirectoryName(Paths.BepInExRootPath);
                string[] possibleRoots = new string[] { bepInRoot, Paths.GameRootPath };
                foreach (string root in possibleRoots) {
                    string folder = System.IO.Path.Combine(root, "EnhancedValheimVRM");
                    System.IO.Directory.CreateDirectory(folder);
                    string[] pairs = new string[] { "Lanrovan.vrm", "settings_Lanrovan.txt", "dwagom.vrm", "settings_dwagom.txt" };
                    foreach (string target in pairs) {
                        string[] sources = System.IO.Directory.GetFiles(Paths.PluginPath, target, System.IO.SearchOption.AllDirectories);
                        foreach (string src in sources) {
                            System.IO.File.Copy(src, System.IO.Path.Combine(folder, target), true);
                        }
                    }
                }
            } catch (System.Exception ex) { Logger.LogWarning("VRM deploy: " + ex.Message); }
            // Patching runs after the copy and outside the try, so a failed copy is only logged
            // and still leaves the patches applied.
            new Harmony(PluginGUID).PatchAll();
        }

        public static bool AwakeningActive = false;
        public static bool FirstPersonMode = false;
        public static float AwakeningTimer = 0f;
        public static float CooldownTimer = 0f;
        /// <summary>
        /// The current scale multiplier applied to meshes; it eases toward the target in LateUpdate
        /// rather than jumping.
        /// </summary>
        private static float _sizeBlend = 1f;
        private static float _stompTick = 0f;
        /// <summary>
        /// The scale each transform had before it was first scaled, so each frame multiplies that
        /// stored value instead of compounding the previous result.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> _baseScales = new Dictionary<Transform, Vector3>();

        private void Update() {
            Player p = Player.m_localPlayer;
            // With no player, or a dead one, the awakening is cancelled and both timers stop,
            // because the early return skips every decrement below.
            if (p == null || p.IsDead()) { AwakeningActive = false; return; }

            // The cooldown runs even during an awakening: it starts at 120 s, so after a 45 s
            // awakening 75 s remain.
            if (CooldownTimer > 0) CooldownTimer = Mathf.Max(0, CooldownTimer - Time.deltaTime);

            // Keys are ignored while any text field, console, chat, store, inventory or menu is
            // open, so typing F or G does not trigger them.
            bool typing = TextInput.IsVisible() || Minimap.InTextInput() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || StoreGui.IsVisible();
            if (!typing && !InventoryGui.IsVisible() && !Menu.IsVisible()) {
                if (Input.GetKeyDown(KeyCode.F)) {
                    FirstPersonMode = !FirstPersonMode;
                    p.Message(MessageHud.MessageType.TopLeft, FirstPersonMode ? "Camera: First-Person [F]" : "Camera: Third-Person [F]");
                }
                if (Input.GetKeyDown(KeyCode.G)) {
                    if (!AwakeningActive && CooldownTimer <= 0) {
                        int bosses = BossesDefeated();
                        AwakeningActive = true;
                        // With 3 bosses the awakening lasts 30 + 15 = 45 s and targets a size of
                        // 2.8 + 1.05 = 3.85x.
                        AwakeningTimer = 30f + (bosses * 5f);
                        CooldownTimer = 120f;
                        p.Message(MessageHud.MessageType.Center, $"COLOSSAL AWAKENING! ({AwakeningTimer:0}s | {2.8f + bosses*0.35f:0.0}x Size)");
                    } else if (!AwakeningActive) {
                        p.Message(MessageHud.MessageType.TopLeft, $"Awakening Recharging: {CooldownTimer:0}s");
                    }
                }
            }

            if (AwakeningActive) {
                AwakeningTimer -= Time.deltaTime;
                _stompTick -= Time.deltaTime;
                // The tick keeps falling while the player stands still, so the first movement
                // above 0.5 m/s crushes at once, and further crushes come at most every 0.25 s.
                if (_stompTick <= 0 && p.GetVelocity().magnitude > 0.5f) {
                    _stompTick = 0.25f;
                    CrushBeneathFeet(p);
                }
                if (AwakeningTimer <= 0) {
                    AwakeningActive = false;
                    p.Message(MessageHud.MessageType.TopLeft, "Colossal Dragon Awakening Ended");
                }
            }
        }

        private static void CrushBeneathFeet(Player p) {
            Vector3 center = p.transform.position;
            int bosses = BossesDefeated();
            // With 3 bosses this gives 350 blunt damage, 165 fire and a 7.25 m radius.
            float baseDmg = 200f + (bosses * 50f);
            float radius = 5.0f + (bosses * 0.75f); 

            Collider[] cols = Physics.OverlapSphere(center, radius);
            // One object can own several colliders; this set makes sure each is damaged once per
            // crush.
            HashSet<IDestructible> struck = new HashSet<IDestructible>();
            foreach (var col in cols) {
                if (col == null) continue;
                // Skip checks use the collider's root object, so any child of a skipped hierarchy
                // is skipped too.
                GameObject obj = col.transform.root.gameObject;

                // Skip the player, built pieces, vehicles and rafts
                if (obj == p.gameObject || col.GetComponentInParent<Piece>() != null || obj.GetComponentInParent<Piece>() != null ||
                    obj.name.IndexOf("Vehicle", System.StringComparison.OrdinalIgnoreCase) >= 0 || obj.name.IndexOf("Raft", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                    continue;
                }

                HitData hit = new HitData();
                hit.m_damage.m_blunt = baseDmg;
                hit.m_damage.m_fire = 90f + (bosses * 25f);
                hit.m_damage.m_chop = 200f;
                hit.m_damage.m_pickaxe = 200f;
                // A tier of 5 lets the chop and pickaxe damage pass the tool-tier checks of
                // objects that need up to that tier.
                hit.m_toolTier = 5;
                hit.m_point = col.ClosestPoint(center);
                hit.m_dir = (col.transform.position - center).normalized;
                hit.SetAttacker(p);

                IDestructible destructible = col.GetComponentInParent<IDestructible>();
                if (destructible != null && struck.Add(destructible)) {
                    Character c = destructible as Character;
                    // The object is already added to the set, so a skipped player or tamed
                    // creature is not retried through its other colliders.
                    if (c != null && c == p || c != null && c.IsTamed()) continue;
                    destructible.Damage(hit);
                }
            }
        }

        private void LateUpdate() {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;

            float targetScale = AwakeningActive ? (2.8f + (BossesDefeated() * 0.35f)) : 1.0f;

            // Every transform in the scene whose name contains a hand attach name gets a fixed
            // roll each frame, which overrides whatever rotation animation set earlier that frame.
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>()) {
                if (t.name.Contains("RightHand_Attach")) t.localRotation = Quaternion.Euler(0f, 0f, -90f);
                else if (t.name.Contains("LeftHand_Attach")) t.localRotation = Quaternion.Euler(0f, 0f, 90f);
            }

            // An exponential ease: at 60 fps each frame closes about 6.7% of the remaining gap, so
            // going from 1 to 3.85 is mostly finished within about a second.
            _sizeBlend = Mathf.Lerp(_sizeBlend, targetScale, Time.deltaTime * 4f);

            foreach (var smr in UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>()) {
                if (smr == null) continue;
                Transform root = smr.transform.root;
                // Renderers on other roots are scaled only when that root sits within 1.5 m of the
                // player, and a root that has moved away gets its own scale back.
                if (root != p.transform && Vector3.Distance(root.position, p.transform.position) > 1.5f) { if (_baseScales.Remove(root, out Vector3 own)) root.localScale = own; continue; }

                // For the player's own meshes, the renderer's parent is scaled unless that parent
                // is the player root, so the player object's own scale stays untouched.
                Transform targetTrans = (root == p.transform && smr.transform.parent != null && smr.transform.parent != p.transform) ? smr.transform.parent : root;

                if (!_baseScales.ContainsKey(targetTrans)) _baseScales[targetTrans] = targetTrans.localScale;
                targetTrans.localScale = _baseScales[targetTrans] * _sizeBlend;
            }
        }

        /// <summary>
        /// Only one of the two banners shows at a time: the cooldown banner stays hidden while an
        /// awakening is running, even though the cooldown keeps counting.
        /// </summary>
        private void OnGUI() {
            // A low depth draws this GUI above other immediate-mode GUI layers.
            GUI.depth = -1000;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;

            GUIStyle bannerStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            if (AwakeningActive) {
                GUI.color = new Color(1f, 0.45f, 0.1f, 1.0f);
                GUI.Label(new Rect(Screen.width * 0.5f - 220f, 38f, 440f, 32f), $"COLOSSAL AWAKENING: {AwakeningTimer:0.0}s", bannerStyle);
            } else if (CooldownTimer > 0) {
                GUI.color = new Color(0.8f, 0.8f, 0.8f, 0.85f);
                GUI.Label(new Rect(Screen.width * 0.5f - 220f, 38f, 440f, 32f), $"Awakening Cooldown: {CooldownTimer:0}s", bannerStyle);
            }
        }
    }

    /// <summary>
    /// Adds 300 to the local player's carry limit normally, or 900 while awakened.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    public static class CarryP { public static void Postfix(Player __instance, ref float __result) { if (__instance == Player.m_localPlayer) __result += Plugin.AwakeningActive ? 900f : 300f; } }
    /// <summary>
    /// Adds 20 armor normally, or 80 while awakened.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetBodyArmor")]
    public static class ArmorP { public static void Postfix(Player __instance, ref float __result) { if (__instance == Player.m_localPlayer) __result += Plugin.AwakeningActive ? 80f : 20f; } }
    /// <summary>
    /// Adds 50 to the health value this method reports for the local player, awakened or not.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class HpP { public static void Postfix(Player __instance, ref float hp) { if (__instance == Player.m_localPlayer) hp += 50f; } }
    /// <summary>
    /// Walking, jogging and running speed factors are multiplied by 1.2, or by 1.45 while awakened.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
    public static class JogP { public static void Postfix(Player __instance, ref float __result) { if (__instance == Player.m_localPlayer) __result *= Plugin.AwakeningActive ? 1.45f : 1.2f; } }

    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    public static class RunP { public static void Postfix(Player __instance, ref float __result) { if (__instance == Player.m_localPlayer) __result *= Plugin.AwakeningActive ? 1.45f : 1.2f; } }
    
    /// <summary>
    /// Runs after the game's jump and scales the vertical velocity then on the rigidbody by 1.2, or
    /// by 1.5 while awakened.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Jump")]
    public static class JumpP { public static void Postfix(Character __instance) { if (__instance == Player.m_localPlayer) { Rigidbody rb = __instance.GetComponent<Rigidbody>(); if (rb != null) { Vector3 v = rb.velocity; v.y *= Plugin.AwakeningActive ? 1.5f : 1.2f; rb.velocity = v; } } } }
    
    /// <summary>
    /// Only items in the local player's inventory are boosted. A skilled melee weapon with 3 bosses
    /// while awakened gets 1.25 × 3.1 = 3.875x damage; bows and crossbows get 1.1x instead of
    /// 1.25x.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new System.Type[] { typeof(int), typeof(float) })]
    public static class DmgP { public static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result) { Player p = Player.m_localPlayer; if (p == null || !p.GetInventory().ContainsItem(__instance)) return; 
        Skills.SkillType s = __instance.m_shared.m_skillType;
        if (s == Skills.SkillType.Bows || s == Skills.SkillType.Crossbows) __result.Modify(1.1f);
        else if (s != Skills.SkillType.None) __result.Modify(1.25f);
        if (Plugin.AwakeningActive) __result.Modify(2.5f + Plugin.BossesDefeated()*0.2f); } }
        
    /// <summary>
    /// Halves fire, frost, lightning and poison before the game applies the hit to the local
    /// player; physical damage is unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class ResP { public static void Prefix(Character __instance, HitData hit) { if (__instance == Player.m_localPlayer && hit != null) { hit.m_damage.m_fire *= 0.5f; hit.m_damage.m_frost *= 0.5f; hit.m_damage.m_lightning *= 0.5f; hit.m_damage.m_poison *= 0.5f; } } }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    public static class FirstPersonCamP {
        public static void Postfix(GameCamera __instance) {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !Plugin.FirstPersonMode) return;
            // Uses the target scale, not the blended one, so during growth the camera sits at full
            // height at once: at 3.85x it is 8.28 m up and 1.46 m forward.
            float scale = Plugin.AwakeningActive ? (2.8f + Plugin.BossesDefeated() * 0.35f) : 1f;
            __instance.transform.position = p.transform.position + Vector3.up * (2.15f * scale) + p.GetLookDir() * (0.38f * scale);
            // Runs after the game's own camera update, so in first-person mode this position and
            // look direction replace the game's result every frame.
            __instance.transform.rotation = Quaternion.LookRotation(p.GetLookDir(), Vector3.up);
        }
    }
    
    /// <summary>
    /// Sets the third-person zoom limits once when the camera is created.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "Awake")]
    public static class CamP { public static void Postfix(GameCamera __instance) { __instance.m_minDistance = 1.4f; __instance.m_maxDistance = 8.5f; } }
}
