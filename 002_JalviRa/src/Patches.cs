/*
 * Harmony patches that connect the vanilla camera and attack code to the rifle state kept in
 * static fields on Plugin. ScopeFov reads IsScoped and ScopeZoomFov on every camera update.
 * NoFireReload blocks local firearm shots while reloading or when CurrentMag is empty. ClipXp
 * spends one round after each fired burst, and both start a reload through Plugin.StartReload when
 * the magazine runs out. SkillDmg scales the damage of any item that uses the firearms skill.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Linq;
using UnityEngine;

namespace JalviRa
{
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    public static class ScopeFov
    {
        /// <summary>
        /// Eases toward the target instead of snapping to it. At 60 fps the blend factor is about
        /// 14/60 ≈ 0.23, so each frame closes roughly a quarter of the gap to the scope FOV, or to
        /// 65 when unscoped.
        /// </summary>
        public static void Postfix(GameCamera __instance)
        {
            Camera cam = __instance.GetComponent<Camera>();
            if (cam != null) cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, Plugin.IsScoped ? Plugin.ScopeZoomFov : 65f, Time.deltaTime * 14f);
        }
    }

    [HarmonyPatch(typeof(Attack), "Start")]
    public static class NoFireReload
    {
        /// <summary>
        /// Returning false makes Harmony skip the vanilla Attack.Start, so no shot happens. Only
        /// the local player's firearm is gated, and an empty magazine starts a reload instead of
        /// firing.
        /// </summary>
        public static bool Prefix(Humanoid character)
        {
            Player p = character as Player;
            if (p == null || p != Player.m_localPlayer) return true;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w == null || w.m_shared.m_skillType != Plugin.FirearmsSkill) return true;
            if (Plugin.IsReloading) return false;
            if (Plugin.CurrentMag <= 0) { Plugin.StartReload(p); return false; }
            return true;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
    public static class SkillDmg
    {
        public static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            if (__instance.m_shared.m_skillType != Plugin.FirearmsSkill) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            float lvl = player.GetSkillLevel(Plugin.FirearmsSkill);
            // At skill 50 the multiplier is 1 + 0.5 × 1.1 = 1.55, and the flat +15 fire also
            // applies. The level always comes from the local player, whoever holds the item.
            __result.Modify(1f + (lvl / 100f) * 1.1f);
            if (lvl >= 50f) __result.m_fire += 15f;
        }
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    public static class ClipXp
    {
        public static void Postfix(Humanoid ___m_character)
        {
            Player p = ___m_character as Player;
            if (p == null || p != Player.m_localPlayer) return;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w == null || w.m_shared.m_skillType != Plugin.FirearmsSkill) return;
            p.RaiseSkill(Plugin.FirearmsSkill, 1.5f);
            // Mathf.Max keeps the count from dropping below zero. Reaching zero here reloads at
            // once, so the next shot does not have to fail first.
            Plugin.CurrentMag = Mathf.Max(0, Plugin.CurrentMag - 1);
            if (Plugin.CurrentMag == 0) Plugin.StartReload(p);
        }
    }
}
