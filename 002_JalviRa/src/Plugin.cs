/*
 * Registers a firearms skill, a shot ammo item and a rifle cloned from vanilla prefabs, then
 * drives magazine, reload and scope state from the local player's input each frame. The public
 * static fields are the shared state between this class and the Harmony patches. Update sets
 * IsScoped and counts down ReloadTimer, StartReload begins a reload, and the patches read and
 * spend CurrentMag. OnGUI draws the scope overlay and ammo text from the same fields. Update also
 * swaps the held weapon's visuals for a mesh built from primitives.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace JalviRa
{
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [BepInPlugin("com.cysatro.jalvira", "Lanrovan Marksman Rifle", "3.1.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        public const int MagCapacity = 10;
        public const float BaseReloadSeconds = 7f;
        /// <summary>
        /// Rounds left in the single shared magazine. It is static, so it is not stored per item
        /// and persists when the weapon is swapped.
        /// </summary>
        public static int CurrentMag = MagCapacity;
        public static bool IsReloading = false;
        /// <summary>
        /// Seconds left in the current reload. Update counts it down and refills CurrentMag when it
        /// reaches zero.
        /// </summary>
        public static float ReloadTimer = 0f;
        public static float ReloadDuration = BaseReloadSeconds;
        public static bool IsScoped = false;
        /// <summary>
        /// Field of view used while scoped. Mouse-wheel input keeps it between 12 and 32.
        /// </summary>
        public static float ScopeZoomFov = 20f;
        /// <summary>
        /// Assigned in Awake. Every check in this class and in the patches compares a weapon's
        /// m_skillType against it to decide whether the rifle logic applies.
        /// </summary>
        public static Skills.SkillType FirearmsSkill;
        /// <summary>
        /// One white pixel, tinted through GUI.color and stretched by OnGUI to draw the scope mask
        /// and crosshair.
        /// </summary>
        private static Texture2D _pixelTex;

        private void Awake()
        {
            FirearmsSkill = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = "com.cysatro.firearms", Name = "Firearms", Description = "Increases firearm damage and reload speed.", IncreaseStep = 1.2f });
            _pixelTex = new Texture2D(1, 1);
            _pixelTex.SetPixel(0, 0, Color.white);
            _pixelTex.Apply();
            // Items are cloned from vanilla prefabs, so registration must wait until those prefabs
            // exist.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
            new Harmony("com.cysatro.jalvira").PatchAll();
        }

        /// <summary>
        /// Builds the ammo item first, then the rifle. The rifle's m_ammoType is set to the same
        /// string as the shot's, which is what pairs them.
        /// </summary>
        private void RegisterItems()
        {
            string shotName = "LanrovanLeadShot", shotBase = "BoltBone";
            CustomItem cShot = new CustomItem(shotName, shotBase, new ItemConfig { Name = "Flint & Lead Shot", Description = "Ammo for Lanrovan's Marksman Rifle.", CraftingStation = CraftingStations.Workbench, MinStationLevel = 1, Amount = 20, Requirements = new[] { new RequirementConfig { Item = "Wood", Amount = 2 }, new RequirementConfig { Item = "Flint", Amount = 2 } } });
            cShot.ItemDrop.m_itemData.m_shared.m_ammoType = "$ammo_lanrovan_shot";
            cShot.ItemDrop.m_itemData.m_shared.m_damages.m_pierce = 6f;
            // The cloned items reuse the base prefab's icons.
            cShot.ItemDrop.m_itemData.m_shared.m_icons = PrefabManager.Instance.GetPrefab(shotBase).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
            ItemManager.Instance.AddItem(cShot);

            string weaponName = "LanrovanFlintlockRifle", weaponBase = "CrossbowArbalest";
            CustomItem cRifle = new CustomItem(weaponName, weaponBase, new ItemConfig { Name = "Dragonforged Marksman Rifle", Description = "10-round Dragonborn sniper rifle with scope.", CraftingStation = CraftingStations.Workbench, MinStationLevel = 1, Requirements = new[] { new RequirementConfig { Item = "Wood", Amount = 10, Recover = true }, new RequirementConfig { Item = "Flint", Amount = 8, Recover = true }, new RequirementConfig { Item = "LeatherScraps", Amount = 4, Recover = true } } });
            var cs = cRifle.ItemDrop.m_itemData.m_shared;
            cs.m_skillType = FirearmsSkill; cs.m_ammoType = "$ammo_lanrovan_shot"; cs.m_maxQuality = 6;
            cs.m_damages.m_pierce = 16f; cs.m_damagesPerLevel.m_pierce = 10f; cs.m_damagesPerLevel.m_fire = 5f;
            // Both the bow draw and the crossbow reload are turned off, so the magazine and
            // StartReload are the only reload mechanism.
            cs.m_attack.m_bowDraw = false; cs.m_attack.m_requiresReload = false;
            cs.m_attack.m_projectileVel = 115f; cs.m_attack.m_projectileVelMin = 115f;
            cs.m_icons = PrefabManager.Instance.GetPrefab(weaponBase).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
            ItemManager.Instance.AddItem(cRifle);
            // Unsubscribes so the items are registered only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;
        }

        /// <summary>
        /// Creates one primitive as a child of parent with the given local transform. The collider
        /// is removed so the part is visual only.
        /// </summary>
        private static void Part(Transform parent, string partName, PrimitiveType shape, Vector3 pos, Vector3 scale, Material mat, Vector3 rot)
        {
            // SetParent with false keeps the given values as local coordinates relative to the
            // parent.
            GameObject g = GameObject.CreatePrimitive(shape); g.name = partName; DestroyImmediate(g.GetComponent<Collider>()); g.transform.SetParent(parent, false);
            g.transform.localPosition = pos; g.transform.localScale = scale; g.transform.localEulerAngles = rot; g.GetComponent<Renderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Replaces the visuals of the held item under holder with a rifle made of primitives. The
        /// named root child makes repeat calls return early, so it is built once per held object.
        /// </summary>
        private static void BuildUniqueRifle(Transform holder)
        {
            if (holder == null || holder.Find("LanrovanRifleMesh") != null) return;
            // Hides every existing renderer, including inactive ones, so only the new parts are
            // visible.
            foreach (Renderer r in holder.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Falls back to the Standard shader if Custom/Piece cannot be found.
            Shader sh = Shader.Find("Custom/Piece") ?? Shader.Find("Standard");
            Material wood = new Material(sh) { color = new Color(0.3f, 0.14f, 0.05f) };
            Material steel = new Material(sh) { color = new Color(0.14f, 0.15f, 0.18f) };
            Material gold = new Material(sh) { color = new Color(0.85f, 0.64f, 0.16f) };
            Material lens = new Material(sh) { color = new Color(0.1f, 0.78f, 0.95f) };
            GameObject root = new GameObject("LanrovanRifleMesh");
            root.transform.SetParent(holder, false);
            root.transform.localPosition = new Vector3(0f, 0.02f, 0.12f);
            // Rotates the model 180° around Y, so the muzzle part at +Z ends up facing the other
            // way in the holder's space.
            root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            Part(root.transform, "Stock", PrimitiveType.Cube, new Vector3(0f, -0.045f, -0.38f), new Vector3(0.055f, 0.14f, 0.34f), wood, new Vector3(12f, 0f, 0f));
            Part(root.transform, "Forend", PrimitiveType.Cube, new Vector3(0f, -0.015f, 0.24f), new Vector3(0.052f, 0.068f, 0.48f), wood, Vector3.zero);
            Part(root.transform, "Receiver", PrimitiveType.Cube, new Vector3(0f, 0.025f, -0.04f), new Vector3(0.06f, 0.078f, 0.3f), steel, Vector3.zero);
            Part(root.transform, "Barrel", PrimitiveType.Cylinder, new Vector3(0f, 0.036f, 0.54f), new Vector3(0.028f, 0.46f, 0.028f), steel, new Vector3(90f, 0f, 0f));
            Part(root.transform, "Muzzle", PrimitiveType.Cylinder, new Vector3(0f, 0.036f, 1.00f), new Vector3(0.042f, 0.045f, 0.042f), gold, new Vector3(90f, 0f, 0f));
            Part(root.transform, "Mag10", PrimitiveType.Cube, new Vector3(0f, -0.105f, 0.04f), new Vector3(0.044f, 0.18f, 0.1f), steel, new Vector3(-14f, 0f, 0f));
            Part(root.transform, "Scope", PrimitiveType.Cylinder, new Vector3(0f, 0.115f, -0.02f), new Vector3(0.04f, 0.21f, 0.04f), steel, new Vector3(90f, 0f, 0f));
            Part(root.transform, "Bell", PrimitiveType.Cylinder, new Vector3(0f, 0.115f, 0.2f), new Vector3(0.058f, 0.055f, 0.058f), gold, new Vector3(90f, 0f, 0f));
            Part(root.transform, "Lens", PrimitiveType.Cylinder, new Vector3(0f, 0.115f, 0.256f), new Vector3(0.05f, 0.005f, 0.05f), lens, new Vector3(90f, 0f, 0f));
        }

        /// <summary>
        /// Per-frame state machine. With no living local player, or no firearm equipped, both scope
        /// and reload are cleared, which also cancels a reload in progress.
        /// </summary>
        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) { IsScoped = false; IsReloading = false; return; }
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w == null || w.m_shared.m_skillType != FirearmsSkill) { IsScoped = false; IsReloading = false; return; }
            // Every frame this scans all Transforms and rebuilds whatever hangs in the local
            // player's right-hand attach point within 2.2 units of the player.
            foreach (Transform t in FindObjectsOfType<Transform>())
                if (t != null && t.name.Contains("RightHand_Attach") && t.childCount > 0 && t.root == p.transform && Vector3.Distance(t.position, p.transform.position) < 2.2f)
                    BuildUniqueRifle(t.GetChild(0));
            // Manual reload works only when no text field, map input or console is open, no reload
            // is running, and the magazine is not full.
            if (Input.GetKeyDown(KeyCode.R) && !TextInput.IsVisible() && !Minimap.InTextInput() && !Console.IsVisible() && !IsReloading && CurrentMag < MagCapacity) StartReload(p);
            // While reloading, the scope is forced off. Otherwise the scope follows the held right
            // mouse button. A wheel step of +0.1 lowers the FOV by 2.5, so 20 becomes 17.5,
            // clamped to 12–32.
            if (IsReloading) { IsScoped = false; ReloadTimer -= Time.deltaTime; if (ReloadTimer <= 0f) { IsReloading = false; CurrentMag = MagCapacity; p.Message(MessageHud.MessageType.TopLeft, "Rifle Reloaded (10/10)"); } }
            else { IsScoped = Input.GetMouseButton(1) && !InventoryGui.IsVisible() && !Menu.IsVisible(); if (IsScoped) { float s = Input.GetAxis("Mouse ScrollWheel"); if (Mathf.Abs(s) > .001f) ScopeZoomFov = Mathf.Clamp(ScopeZoomFov - s * 25f, 12f, 32f); } }
        }

        /// <summary>
        /// Reload time shrinks with skill: 7 / (1 + level/100), so 7 s at level 0 and 3.5 s at
        /// level 100. The IsReloading guard stops calls from the patches and from Update from
        /// restarting the timer.
        /// </summary>
        public static void StartReload(Player p) { if (IsReloading) return; ReloadDuration = BaseReloadSeconds / (1f + p.GetSkillLevel(FirearmsSkill) / 100f); ReloadTimer = ReloadDuration; IsReloading = true; IsScoped = false; p.Message(MessageHud.MessageType.Center, $"Reloading... ({ReloadDuration:0.0}s)"); }

        private void OnGUI()
        {
            // A lower depth draws this GUI over other OnGUI layers.
            GUI.depth = -1000;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w == null || w.m_shared.m_skillType != FirearmsSkill) return;
            float sw = Screen.width, sh = Screen.height;
            if (IsScoped && _pixelTex != null)
            {
                GUI.color = new Color(0, 0, 0, .72f);
                // The clear square has a side of 68% of the screen height, centred. At 1920×1080,
                // d = 734.4, the side bars are s = 592.8 wide, and the top and bottom bars are v =
                // 172.8 high. The four translucent rectangles cover everything outside that
                // square.
                float d = sh * .68f, s = (sw - d) * .5f, v = (sh - d) * .5f;
                GUI.DrawTexture(new Rect(0, 0, s, sh), _pixelTex);
                GUI.DrawTexture(new Rect(sw - s, 0, s, sh), _pixelTex);
                GUI.DrawTexture(new Rect(s, 0, d, v), _pixelTex);
                GUI.DrawTexture(new Rect(s, sh - v, d, v), _pixelTex);
                // Red crosshair lines, 2 px thick, span the clear square through the screen
                // centre.
                GUI.color = new Color(.95f, .2f, .15f, .9f);
                GUI.DrawTexture(new Rect(s, sh * .5f - 1f, d, 2f), _pixelTex);
                GUI.DrawTexture(new Rect(sw * .5f - 1f, v, 2f, d), _pixelTex);
            }
            GUI.color = Color.white; GUIStyle st = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
            // Anchored to the bottom-right corner. It shows the reload countdown, or the round
            // count with key hints.
            GUI.Label(new Rect(sw - 380f, sh - 95f, 355f, 32f), IsReloading ? $"RELOADING: {ReloadTimer:0.0}s" : $"CLIP: {CurrentMag}/{MagCapacity} [RMB: Scope | R: Reload]", st);
        }
    }
}
