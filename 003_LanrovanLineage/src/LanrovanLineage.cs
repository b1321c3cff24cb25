/*
 * Gives each character a bloodline, picked on a radial wheel and tied to how far the world has
 * progressed. Update loads the saved choice from PlayerPrefs once per life and re-detects the era
 * every frame from boss global keys. It also toggles the wheel with K, maps the mouse to a hovered
 * wedge, saves a click, fires the V special and ticks Venom healing. OnGUI draws the wheel or a
 * status line from the same static fields. The Harmony patches read ActiveLine and CurrentEra to
 * scale armor, speed, weapon damage and incoming damage for the local player, so every bonus grows
 * with the era.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LanrovanLineage
{
    /// <summary>
    /// None is value 0, which is what PlayerPrefs returns when no key is saved, so a character with
    /// no saved choice loads with no bloodline; the saved int is cast straight back to this enum.
    /// </summary>
    public enum Bloodline { None, Flame, Storm, Frost, Venom }

    [BepInPlugin("com.cysatro.dragolineage", "Lanrovan Era-Locked Lineage Wheel", "2.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared by Update, OnGUI and the patches; None blocks the special and keeps the wheel's
        /// choice open.
        /// </summary>
        public static Bloodline ActiveLine = Bloodline.None;
        public static int LockedEra = 0; // Tier unlocked (0=Locked, 1=Meadows, 2=BF, 3=Swamp, 4=Mountain, 5=Plains, 6=Mistlands, 7=Ashlands)
        public static int CurrentEra = 1; // Detected world tier (1-7)
        /// <summary>
        /// While true, Update recomputes the hovered wedge and handles clicks, and the V key is
        /// ignored.
        /// </summary>
        public static bool WheelOpen = false;
        public static Bloodline HoveredLine = Bloodline.None;

        /// <summary>
        /// Seconds left before V works again; set to 12 on use and counted down by frame time,
        /// never below 0.
        /// </summary>
        public static float SpecialCooldown = 0f;
        /// <summary>
        /// Accumulates frame time for Venom healing and resets to 0 each time a full second has
        /// passed.
        /// </summary>
        private static float _regenTick = 0f;
        /// <summary>
        /// Cleared whenever there is no living local player, so the saved choice is read again
        /// after death or a character change.
        /// </summary>
        private static bool _loaded = false;
        /// <summary>
        /// A 1x1 white texture, tinted through GUI.color to draw every filled box.
        /// </summary>
        private static Texture2D _tex;

        private void Awake()
        {
            _tex = new Texture2D(1, 1); _tex.SetPixel(0, 0, Color.white); _tex.Apply();
            new Harmony("com.cysatro.dragolineage").PatchAll();
        }

        /// <summary>
        /// Checks boss keys from latest to earliest so the furthest defeated boss wins; with
        /// defeated_bonemass and defeated_eikthyr both set it returns 4. Without a ZoneSystem it
        /// falls back to era 1.
        /// </summary>
        public static int DetectEra()
        {
            if (ZoneSystem.instance == null) return 1;
            if (ZoneSystem.instance.GetGlobalKey("defeated_queen")) return 7;
            if (ZoneSystem.instance.GetGlobalKey("defeated_goblinking")) return 6;
            if (ZoneSystem.instance.GetGlobalKey("defeated_dragon")) return 5;
            if (ZoneSystem.instance.GetGlobalKey("defeated_bonemass")) return 4;
            if (ZoneSystem.instance.GetGlobalKey("defeated_gdking")) return 3;
            if (ZoneSystem.instance.GetGlobalKey("defeated_eikthyr")) return 2;
            return 1;
        }

        /// <summary>
        /// Index 0 is an empty placeholder so era numbers index the array directly; anything
        /// outside 1 to 7 returns "Era I".
        /// </summary>
        public static string EraName(int e) {
            string[] names = { "", "Era I: Meadows", "Era II: Black Forest", "Era III: Swamp", "Era IV: Mountain", "Era V: Plains", "Era VI: Mistlands", "Era VII: Ashlands" };
            return e >= 1 && e < names.Length ? names[e] : "Era I";
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) { _loaded = false; WheelOpen = false; return; }
            // Keys include the player name, so each character keeps its own line and era; missing
            // keys read as 0, meaning no line and no era locked.
            if (!_loaded) { ActiveLine = (Bloodline)PlayerPrefs.GetInt($"LanrovanLine_{p.GetPlayerName()}", 0); LockedEra = PlayerPrefs.GetInt($"LanrovanEra_{p.GetPlayerName()}", 0); _loaded = true; }
            CurrentEra = DetectEra();

            if (SpecialCooldown > 0f) SpecialCooldown = Mathf.Max(0f, SpecialCooldown - Time.deltaTime);

            bool inInput = TextInput.IsVisible() || Minimap.InTextInput() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || StoreGui.IsVisible();
            // A new pick is allowed when the world has moved past the era the line was locked in,
            // or no line is set; locked at 3 with the world now at 4 reopens the choice.
            bool choiceOpen = LockedEra < CurrentEra || ActiveLine == Bloodline.None;

            if (!inInput && !InventoryGui.IsVisible() && !Menu.IsVisible() && Input.GetKeyDown(KeyCode.K)) {
                WheelOpen = !WheelOpen;
                // The cursor is unlocked and shown so the mouse can point at a wedge.
                if (WheelOpen) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            }

            if (WheelOpen) {
                // Flips the mouse y to GUI coordinates, where y grows downward, and measures from
                // screen centre, matching the wedge layout in OnGUI.
                Vector2 mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) - new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                // Within 35 pixels of centre nothing is hovered; beyond that the larger axis picks
                // the wedge. Offset (50, -20): x dominates and is positive, so Storm. Offset (10,
                // -80): y dominates and is negative (above centre), so Flame.
                if (mp.magnitude > 35f) HoveredLine = Mathf.Abs(mp.x) > Mathf.Abs(mp.y) ? (mp.x > 0f ? Bloodline.Storm : Bloodline.Venom) : (mp.y < 0f ? Bloodline.Flame : Bloodline.Frost);
                else HoveredLine = Bloodline.None;

                if (Input.GetMouseButtonDown(0) && HoveredLine != Bloodline.None) {
                    if (choiceOpen) {
                        // Storing the current era keeps choiceOpen false until a later boss raises
                        // CurrentEra.
                        ActiveLine = HoveredLine; LockedEra = CurrentEra;
                        PlayerPrefs.SetInt($"LanrovanLine_{p.GetPlayerName()}", (int)ActiveLine);
                        PlayerPrefs.SetInt($"LanrovanEra_{p.GetPlayerName()}", LockedEra); PlayerPrefs.Save();
                        p.Message(MessageHud.MessageType.Center, $"{ActiveLine} Bloodline Locked for {EraName(CurrentEra)}!");
                    } else p.Message(MessageHud.MessageType.TopLeft, $"Already locked {ActiveLine} for {EraName(LockedEra)}");
                    // The wheel closes after any click on a wedge, whether the pick was accepted
                    // or refused.
                    WheelOpen = false;
                }
            }

            if (!inInput && !WheelOpen && !InventoryGui.IsVisible() && !Menu.IsVisible() && Input.GetKeyDown(KeyCode.V))
            {
                if (ActiveLine == Bloodline.None) { p.Message(MessageHud.MessageType.TopLeft, "Press [K] to open Bloodline Wheel first!"); return; }
                if (SpecialCooldown > 0f)
                {
                    p.Message(MessageHud.MessageType.TopLeft, $"Breath Recharging: {SpecialCooldown:0.0}s");
                    return;
                }
                SpecialCooldown = 12f;
                // Damage scales linearly with era: era 3 gives 84, so Flame deals 84 × 1.25 = 105
                // fire.
                float specDmg = 28f * CurrentEra;
                // The origin sits 1.3 units above the feet and each target point 1 unit above its
                // feet; range and angle are measured along the line between them.
                Vector3 orig = p.transform.position + Vector3.up * 1.3f;
                Vector3 dir = p.GetLookDir();
                foreach (var c in Character.GetAllCharacters()) {
                    if (c == null || c == p || c.IsTamed()) continue;
                    Vector3 to = c.transform.position + Vector3.up - orig;
                    float dist = to.magnitude;
                    // A fresh HitData per character keeps damage set for one target from carrying
                    // to the next.
                    HitData hit = new HitData { m_point = c.transform.position + Vector3.up, m_dir = to.normalized }; hit.SetAttacker(p);
                    // Each line has its own shape: Flame a 9-unit cone of 42°, Storm a 16-unit
                    // cone of 30° with 2.5× stagger, Frost an 8-unit sphere with no angle check,
                    // Venom a 12-unit cone of 35°.
                    if (ActiveLine == Bloodline.Flame && dist <= 9f && Vector3.Angle(dir, to) <= 42f) { hit.m_damage.m_fire = specDmg * 1.25f; c.Damage(hit); }
                    else if (ActiveLine == Bloodline.Storm && dist <= 16f && Vector3.Angle(dir, to) <= 30f) { hit.m_damage.m_lightning = specDmg * 1.20f; hit.m_staggerMultiplier = 2.5f; c.Damage(hit); }
                    else if (ActiveLine == Bloodline.Frost && dist <= 8f) { hit.m_damage.m_frost = specDmg * 1.15f; c.Damage(hit); }
                    else if (ActiveLine == Bloodline.Venom && dist <= 12f && Vector3.Angle(dir, to) <= 35f) { hit.m_damage.m_poison = specDmg * 1.30f; c.Damage(hit); }
                }
                // Shown whenever the special fires, even if no character was in range.
                p.Message(MessageHud.MessageType.Center, $"{ActiveLine} SPECIAL ATTACK!");
            }

            // Once per accumulated second, Venom heals 1.5 × era (4.5 at era 3), but only when the
            // player is below max health.
            if (ActiveLine == Bloodline.Venom) { _regenTick += Time.deltaTime; if (_regenTick >= 1f) { _regenTick = 0f; if (p.GetHealth() < p.GetMaxHealth()) p.Heal(1.5f * CurrentEra, false); } }
        }

        private void OnGUI()
        {
            // A negative depth draws this GUI on top of other OnGUI layers.
            GUI.depth = -1000;
            Player p = Player.m_localPlayer; if (p == null || p.IsDead() || _tex == null) return;

            GUIStyle st = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };

            if (WheelOpen)
            {
                float cx = Screen.width * 0.5f, cy = Screen.height * 0.5f;
                // This must stay the same as choiceOpen in Update, or the label and the click
                // behaviour will disagree.
                bool choiceOpen = LockedEra < CurrentEra || ActiveLine == Bloodline.None;
                // Positions match the hover test in Update: Flame above centre, Storm right, Frost
                // below, Venom left.
                DrawWedge(cx, cy - 125f, Bloodline.Flame, "CRIMSON FLAME\n+Fire Melee | Cold Immune\n[V] Inferno Cone", new Color(0.78f, 0.18f, 0.1f, 0.92f), st);
                DrawWedge(cx + 190f, cy, Bloodline.Storm, "STORMFANG\n+Speed | +Lightning Shot\n[V] Thunderbolt Chain", new Color(0.15f, 0.45f, 0.88f, 0.92f), st);
                DrawWedge(cx, cy + 125f, Bloodline.Frost, "FROSTSCALE\n+Armor | Chill Attackers\n[V] Glacial Nova", new Color(0.45f, 0.78f, 0.92f, 0.92f), st);
                DrawWedge(cx - 190f, cy, Bloodline.Venom, "VENOMFANG\n+HP Regen | Poison Immune\n[V] Corrosive Blast", new Color(0.16f, 0.65f, 0.22f, 0.92f), st);

                GUI.color = new Color(0.08f, 0.08f, 0.1f, 0.95f);
                // The dark centre panel covers the middle area, where the 35-pixel dead zone
                // leaves nothing hovered.
                GUI.DrawTexture(new Rect(cx - 120f, cy - 44f, 240f, 88f), _tex);
                GUI.color = Color.white;
                GUI.Label(new Rect(cx - 115f, cy - 40f, 230f, 80f), choiceOpen ? $"{EraName(CurrentEra)}\nClick Wedge to Lock\n([K] Close)" : $"ACTIVE: {ActiveLine}\nLocked for {EraName(LockedEra)}\n([K] Close)", st);
            }
            else
            {
                GUI.color = new Color(1f, 0.92f, 0.65f, 0.95f);
                // Shows the choose prompt with no line, otherwise the line and current era plus
                // either the cooldown or the ready hint.
                string tag = ActiveLine == Bloodline.None ? "Dragonborn Lineage: Press [K] to Choose" : (SpecialCooldown > 0f ? $"{ActiveLine} ({EraName(CurrentEra)}) | [V] {SpecialCooldown:0.0}s" : $"{ActiveLine} ({EraName(CurrentEra)}) | [V] Ready | [K] Wheel");
                GUI.Label(new Rect(20f, Screen.height - 95f, 400f, 28f), tag, new GUIStyle(st) { alignment = TextAnchor.MiddleLeft });
            }
        }

        /// <summary>
        /// The hovered wedge grows from 214x80 to 230x88 and is lightened 35% toward white; box and
        /// label share one centred rect. GUI.color is reset so the label and later drawing are not
        /// tinted.
        /// </summary>
        private static void DrawWedge(float x, float y, Bloodline line, string text, Color col, GUIStyle st) {
            bool isHover = HoveredLine == line; GUI.color = isHover ? Color.Lerp(col, Color.white, 0.35f) : col;
            float w = isHover ? 230f : 214f, h = isHover ? 88f : 80f;
            GUI.DrawTexture(new Rect(x - w*0.5f, y - h*0.5f, w, h), _tex); GUI.color = Color.white;
            GUI.Label(new Rect(x - w*0.5f, y - h*0.5f, w, h), text, st);
        }
    }

    // === HARMONY PATCHES ===
    [HarmonyPatch(typeof(Player), "GetBodyArmor")] public static class FrostArmorP { public static void Postfix(Player __instance, ref float __result) { if (__instance == Player.m_localPlayer && Plugin.ActiveLine == Bloodline.Frost) __result += 12f * Plugin.CurrentEra; } }
    /// <summary>
    /// Storm multiplies jog and run speed by 1 + 0.05 × era, giving 1.15 at era 3; the Frost patch
    /// above adds 12 × era body armor.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")] public static class StormJogP { public static void Postfix(Player __instance, ref float __result) { if (__instance == Player.m_localPlayer && Plugin.ActiveLine == Bloodline.Storm) __result *= (1f + 0.05f * Plugin.CurrentEra); } }
    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")] public static class StormRunP { public static void Postfix(Player __instance, ref float __result) { if (__instance == Player.m_localPlayer && Plugin.ActiveLine == Bloodline.Storm) __result *= (1f + 0.05f * Plugin.CurrentEra); } }
    /// <summary>
    /// Applies to any item in the local player's inventory. Bows, crossbows and items whose name
    /// contains Marksman count as ranged. Flame adds 6 × era fire to everything else, and Storm
    /// adds 6 × era lightning to ranged items.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new System.Type[] { typeof(int), typeof(float) })] public static class BloodlineDmgP { public static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result) { Player p = Player.m_localPlayer; if (p != null && p.GetInventory().ContainsItem(__instance)) { bool ranged = __instance.m_shared.m_skillType == Skills.SkillType.Bows || __instance.m_shared.m_skillType == Skills.SkillType.Crossbows || __instance.m_shared.m_name.Contains("Marksman"); if (Plugin.ActiveLine == Bloodline.Flame && !ranged) __result.m_fire += 6f * Plugin.CurrentEra; if (Plugin.ActiveLine == Bloodline.Storm && ranged) __result.m_lightning += 6f * Plugin.CurrentEra; } } }
    /// <summary>
    /// As a prefix, this alters the hit before Damage runs: Flame takes a quarter of incoming
    /// frost, and Venom takes no poison.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")] public static class BloodlineImmuneP { public static void Prefix(Character __instance, HitData hit) { if (__instance == Player.m_localPlayer && hit != null) { if (Plugin.ActiveLine == Bloodline.Flame) hit.m_damage.m_frost *= 0.25f; if (Plugin.ActiveLine == Bloodline.Venom) hit.m_damage.m_poison = 0f; } } }
}
