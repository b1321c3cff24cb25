/*
 * Adds a craftable purple plasma sword with its own skill, a retractable blade toggled with C, and
 * a cone-shaped kick on X. Awake registers the skill, builds four sound clips from formulas,
 * defers item registration until vanilla prefabs exist, and applies the three nested Harmony
 * patches. Update runs once per frame for the local player only: it ticks the kick cooldown,
 * handles both hotkeys, keeps the hum in step with the blade, and rebuilds or rescales the held
 * mesh. The static fields BladeIgnited, BladeLength and SaberSkill are shared between Update and
 * the patches, which read them on every call.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DalmeDex;
/// <summary>
/// EveryoneMustHaveMod with Minor strictness requires every connected peer to run this plugin at a
/// matching minor version.
/// </summary>
[BepInPlugin("com.cysatro.dalmedex", "Caltevia Purple Lightsaber & Power Kick", "1.0.0"), BepInDependency(Jotunn.Main.ModGuid), NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Every saber check in Update and the patches compares an item's skill type with this value,
    /// so any item using this skill counts as the saber.
    /// </summary>
    public static Skills.SkillType SaberSkill;
    /// <summary>
    /// Starts ignited; a single flag serves every saber the local player holds.
    /// </summary>
    public static bool BladeIgnited = true;
    /// <summary>
    /// BladeLength eases between 0 (retracted) and 1 (full); KickCooldown holds the seconds left
    /// before X works again.
    /// </summary>
    public static float BladeLength = 1.0f, KickCooldown = 0f;
    private static AudioClip _igniteClip, _retractClip, _humClip, _swingClip;
    /// <summary>
    /// Created lazily in Update on the local player's GameObject and reused for the hum, the ignite
    /// and the swing sounds.
    /// </summary>
    private static AudioSource _humSource;
    private void Awake()
    {
        SaberSkill = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = "com.cysatro.lightsaber", Name = "Lightsaber", Description = "Increases purple lightsaber damage and plasma heat.", IncreaseStep = 1.3f });
        // Sample rate in samples per second; rate/2 gives 0.5 s clips, rate gives 1 s, and rate/3
        // gives 7350 samples, about 0.33 s.
        int rate = 22050;
        // The pitch sweeps from 95 to 340 over the half second, because Lerp clamps t*2 at 1. The
        // envelope rises over the first 1/8 s and then falls to 0.1 at t=0.5, while the added
        // noise dies off as exp(-9t).
        _igniteClip = AudioClip.Create("SaberIgnite", rate / 2, 1, rate, false); var ig = new float[rate/2]; for (int i=0;i<ig.Length;i++){float t=(float)i/rate;float burst=Mathf.Sin(Mathf.Min(1f,t*8f)*Mathf.PI*.5f)*(1f-t*1.8f);ig[i]=Mathf.Clamp(Mathf.Sin(2*Mathf.PI*Mathf.Lerp(95,340,t*2)*t)*.55f+(Random.value*2-1)*.25f*Mathf.Exp(-t*9),-1,1)*Mathf.Max(0,burst);} _igniteClip.SetData(ig,0);
        // The pitch slides from 320 down to 75 as the amplitude falls linearly, reaching zero
        // exactly at the clip's end.
        _retractClip = AudioClip.Create("SaberRetract", rate / 2, 1, rate, false); var rt = new float[rate/2]; for (int i=0;i<rt.Length;i++){float t=(float)i/rate;rt[i]=Mathf.Sin(2*Mathf.PI*Mathf.Lerp(320,75,t*2)*t)*.5f*Mathf.Max(0,1-t*2);} _retractClip.SetData(rt,0);
        // A one-second buffer that _humSource loops, made of two fixed sines with no envelope.
        _humClip = AudioClip.Create("SaberHum", rate, 1, rate, false); var hum = new float[rate]; for (int i=0;i<hum.Length;i++){float t=(float)i/rate;hum[i]=Mathf.Sin(691.1504f*t)*.14f+Mathf.Sin(1036.7256f*t)*.06f;} _humClip.SetData(hum,0);
        // env = sin(3πt) is 0 at the start, peaks at 1 when t=1/6, and returns to 0 at the end, so
        // the pitch rises from 140 to 235 and falls back.
        _swingClip = AudioClip.Create("SaberSwing", rate / 3, 1, rate, false); var sw = new float[rate/3]; for (int i=0;i<sw.Length;i++){float t=(float)i/rate;float env=Mathf.Sin(t*3*Mathf.PI);sw[i]=Mathf.Sin(2*Mathf.PI*(140+95*env)*t)*.45f*Mathf.Max(0,env);} _swingClip.SetData(sw,0);
        // Registration waits for this event because it clones SwordBronze and reads its icons,
        // which need the vanilla prefabs.
        PrefabManager.OnVanillaPrefabsAvailable += RegisterSaber;
        new Harmony("com.cysatro.dalmedex").PatchAll();
    }

    private void RegisterSaber()
    {
        const string saberName = "CalteviaPurpleSaber";
        const string copiedVanillaWeapon = "SwordBronze";
        // Recover=true returns the Wood, Flint and Resin when the piece is deconstructed.
        var saber = new CustomItem(saberName, copiedVanillaWeapon, new ItemConfig { Name = "Amethyst Plasma Saber", Description = "Retractable purple plasma blade. Press [C] to ignite/retract. Upgrades every age.", CraftingStation = CraftingStations.Workbench, MinStationLevel = 1, Requirements = new[] { new RequirementConfig { Item="Wood", Amount=4, Recover=true }, new RequirementConfig { Item="Flint", Amount=4, Recover=true }, new RequirementConfig { Item="Resin", Amount=2, Recover=true } } });
        var data = saber.ItemDrop.m_itemData.m_shared;
        // Base damage is 10 slash and 2 lightning. With the per-level values below and quality
        // capped at 6, five upgrades add 50 slash and 25 lightning.
        data.m_skillType = SaberSkill; data.m_maxQuality = 6; data.m_damages.m_slash = 10; data.m_damages.m_lightning = 2;
        data.m_damagesPerLevel.m_slash = 10; data.m_damagesPerLevel.m_lightning = 5;
        data.m_icons = PrefabManager.Instance.GetPrefab(copiedVanillaWeapon).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
        ItemManager.Instance.AddItem(saber);
        // Unsubscribing makes registration run only once, even if the event is raised again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterSaber;
    }
    /// <summary>
    /// Returns the existing BladePivot if the mesh was already built under this parent. Otherwise
    /// it hides the parent's renderers and builds a hilt, an emitter band and a two-layer blade
    /// from primitives. Returns null for a null parent.
    /// </summary>
    private static Transform BuildSaber(Transform parent)
    {
        if (parent == null) return null;
        var old = parent.Find("DalmeDexMesh");
        if (old) return old.Find("BladePivot");
        // Passing true also hides renderers on inactive children, so the original model cannot
        // reappear under the new mesh.
        foreach (var renderer in parent.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        var shader = Shader.Find("Custom/Piece") ?? Shader.Find("Standard");
        var hiltMaterial = new Material(shader) { color = new Color(.75f,.78f,.82f) };
        var emitter = new Material(shader) { color = new Color(.88f,.68f,.18f) };
        var bladeCore = new Material(shader) { color = new Color(.96f,.85f,1f) };
        var bladeGlow = new Material(shader) { color = new Color(.62f,.12f,.98f) };
        var root = new GameObject("DalmeDexMesh");
        root.transform.SetParent(parent, false);
        var hilt = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        // Colliders are removed immediately so the decorative primitives take no part in physics.
        Object.DestroyImmediate(hilt.GetComponent<Collider>());
        hilt.transform.SetParent(root.transform, false); hilt.transform.localScale = new Vector3(.036f,.14f,.036f);
        hilt.GetComponent<Renderer>().sharedMaterial = hiltMaterial;
        var emitterBand = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Object.DestroyImmediate(emitterBand.GetComponent<Collider>());
        emitterBand.transform.SetParent(root.transform, false); emitterBand.transform.localPosition = new Vector3(0,.13f,0); emitterBand.transform.localScale = new Vector3(.044f,.02f,.044f);
        emitterBand.GetComponent<Renderer>().sharedMaterial = emitter;
        // Unity's cylinder is 2 units tall, so a hilt with y-scale .14 has its top at .14. The
        // pivot sits there, and core and glow, centred at .56 with half-height ≈.56, extend upward
        // from it; scaling the pivot's y shortens the blade toward the hilt.
        var blade = new GameObject("BladePivot");
        blade.transform.SetParent(root.transform, false); blade.transform.localPosition = new Vector3(0f,.14f,0f);
        var core = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Object.DestroyImmediate(core.GetComponent<Collider>());
        core.transform.SetParent(blade.transform, false); core.transform.localPosition = new Vector3(0,.56f,0); core.transform.localScale = new Vector3(.018f,.56f,.018f);
        core.GetComponent<Renderer>().sharedMaterial = bladeCore;
        var glow = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Object.DestroyImmediate(glow.GetComponent<Collider>());
        glow.transform.SetParent(blade.transform, false); glow.transform.localPosition = new Vector3(0,.56f,0); glow.transform.localScale = new Vector3(.034f,.57f,.034f);
        glow.GetComponent<Renderer>().sharedMaterial = bladeGlow;
        return blade.transform;
    }
    private void Update()
    {
        Player player = Player.m_localPlayer; if (player == null || player.IsDead()) return;
        // Decays by frame time and is clamped so it never goes negative.
        if (KickCooldown > 0f)
            KickCooldown = Mathf.Max(0f, KickCooldown - Time.deltaTime);

        // Suppresses the X and C hotkeys while any text field, the console, chat or the store has
        // focus.
        bool inputFocused = TextInput.IsVisible() || Minimap.InTextInput() || Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus()) || StoreGui.IsVisible();
        if (!inputFocused && !InventoryGui.IsVisible() && !Menu.IsVisible() && Input.GetKeyDown(KeyCode.X))
        {
            if (KickCooldown > 0f)
            {
                player.Message(MessageHud.MessageType.TopLeft, $"Dragon Kick Recharging: {KickCooldown:0.0}s");
            }
            else
            {
                KickCooldown = 8f;
                // Distances and angles are measured from 1 m above the feet, matching the 1 m
                // offset applied to each target.
                Vector3 center = player.transform.position + Vector3.up;
                Vector3 look = player.GetLookDir();
                foreach (Character enemy in Character.GetAllCharacters())
                {
                    if (enemy == null || enemy == player || enemy.IsTamed())
                        continue;

                    Vector3 toTarget = enemy.transform.position + Vector3.up - center;
                    // Hits targets within 4.2 m and 55° of the look direction, a 110° cone. A
                    // target 3 m ahead and 3 m to the side is at 45° but about 4.24 m away, so it
                    // is missed.
                    if (toTarget.magnitude <= 4.2f && Vector3.Angle(look, toTarget) <= 55f)
                    {
                        HitData hit = new HitData {
                            m_point = enemy.transform.position + Vector3.up,
                            m_dir = look,
                            m_pushForce = 65f,
                            m_staggerMultiplier = 4f
                        };
                        // Alongside the 65 push force and the 4× stagger, this is the kick's only
                        // damage.
                        hit.m_damage.m_blunt = 25f;
                        hit.SetAttacker(player);
                        enemy.Damage(hit);
                        // Velocity is overwritten after Damage: 42 along the look direction plus
                        // 18 upward, discarding any existing motion.
                        Rigidbody body = enemy.GetComponent<Rigidbody>();
                        if (body != null)
                            body.velocity = look.normalized * 42f + Vector3.up * 18f;
                    }
                }
                // Shown on every kick, even when no target was in the cone.
                player.Message(MessageHud.MessageType.Center, "DRAGON POWER KICK!");
            }
        }

        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        bool holdingSaber = weapon != null && weapon.m_shared.m_skillType == SaberSkill;
        if (_humSource == null)
        {
            // spatialBlend 0 makes the source 2D, so its volume does not depend on the camera
            // position.
            _humSource = player.gameObject.AddComponent<AudioSource>();
            _humSource.clip = _humClip; _humSource.loop = true; _humSource.volume = .28f; _humSource.spatialBlend = 0f;
        }
        if (holdingSaber)
        {
            // PlayOneShot layers the ignite on top of the looping hum without stopping it. The
            // retract plays on a source of its own, so stopping the hum below does not cut it short.
            if (!inputFocused && !InventoryGui.IsVisible() && !Menu.IsVisible() && Input.GetKeyDown(KeyCode.C)) { BladeIgnited = !BladeIgnited; if (BladeIgnited) _humSource.PlayOneShot(_igniteClip, .85f); else AudioSource.PlayClipAtPoint(_retractClip, player.transform.position, .85f); player.Message(MessageHud.MessageType.TopLeft, BladeIgnited ? "Lightsaber: Ignited [C]" : "Lightsaber: Retracted [C]"); }
            if (BladeIgnited && !_humSource.isPlaying) _humSource.Play(); else if (!BladeIgnited && _humSource.isPlaying) _humSource.Stop();
            // At 6 units per second, a full extend or retract takes about 1/6 s.
            BladeLength = Mathf.MoveTowards(BladeLength, BladeIgnited ? 1f : 0f, Time.deltaTime * 6f);
            // Child 0 of the local player's right-hand attach point within 2.2 m is taken as the
            // held item. The 0.01 floor keeps the scale from reaching zero.
            foreach (Transform t in Object.FindObjectsOfType<Transform>()) if (t != null && t.name.Contains("RightHand_Attach") && t.childCount > 0 && t.root == player.transform && Vector3.Distance(t.position, player.transform.position) < 2.2f) { var blade = BuildSaber(t.GetChild(0)); if (blade != null) { blade.gameObject.SetActive(BladeLength > .02f); blade.localScale = new Vector3(1f, Mathf.Max(.01f, BladeLength), 1f); } }
        }
        else if (_humSource.isPlaying) _humSource.Stop();
    }
    /// <summary>
    /// Adds the swing sound over the hum whenever the local player starts an attack with an ignited
    /// saber.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "Start")] public static class SwP { public static void Postfix(Humanoid character) { if (character is Player p && p == Player.m_localPlayer && BladeIgnited) { var w = p.GetCurrentWeapon(); if (w != null && w.m_shared.m_skillType == SaberSkill && _humSource != null) _humSource.PlayOneShot(_swingClip, .7f); } } }
    /// <summary>
    /// Applies to every item with the saber skill, whoever holds it, but uses the local player's
    /// skill level and blade state. Without a local player, the damage is left unchanged.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new System.Type[]{typeof(int), typeof(float)})] public static class DmP { public static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result) { if (__instance.m_shared.m_skillType != SaberSkill) return; Player p=Player.m_localPlayer; if(p==null)return;
            if (!BladeIgnited) {
                // A retracted blade keeps only 2 blunt. Other damage types from the original
                // result pass through untouched.
                __result.m_slash = 0; __result.m_lightning = 0; __result.m_blunt = 2f;
                return;
            }
            // Multiplier 1 + level/100 × 1.1: at level 50 this is 1.55 plus 15 fire, and at level
            // 100 it is 2.1. The fire is added after Modify, so it is not scaled.
            float l=p.GetSkillLevel(SaberSkill); __result.Modify(1+(l/100)*1.1f); if(l>=50)__result.m_fire += 15; } }
    /// <summary>
    /// Each Damage call by the local player with an ignited saber raises the skill by 1.5. Kick
    /// hits pass through Damage too, so kicking while holding the ignited saber also trains it.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")] public static class XpP { public static void Postfix(Character __instance, HitData hit) { if (hit == null || __instance == Player.m_localPlayer) return; Player p=hit.GetAttacker() as Player; if(p!=null&&p==Player.m_localPlayer&&BladeIgnited){var w=p.GetCurrentWeapon(); if(w!=null&&w.m_shared.m_skillType==SaberSkill)p.RaiseSkill(SaberSkill,1.5f);} } }
}
