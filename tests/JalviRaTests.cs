/*
 * Checks the JalviRa plug-in: lead shot and the rifle that fires it, with their recipes and a
 * Firearms skill, a ten-round magazine that forces a reload, the R key, right-button scoping with
 * wheel zoom and an overlay, skill-based damage and the rebuilt held model. The crossbow, whose
 * icons the rifle shares, must stay unchanged. Tests drive Press, Frame and Input and read
 * Plugin's static state, Engine.Output, GUI.Drawn and Labels.
 */
using System.Linq;
using JalviRa;
using UnityEngine;
using Xunit;

public class JalviRaTests : World {
    [Fact]
    public void RifleAndShotJoinTheGameAndTheCrossbowStaysAsItWas() {
        Assert.Equal("Firearms", Skills.GetName(Plugin.FirearmsSkill));
        ItemDrop.ItemData.SharedData shot = Prefab("LanrovanLeadShot").m_shared, rifle = Prefab("LanrovanFlintlockRifle").m_shared, crossbow = Prefab("CrossbowArbalest").m_shared;
        Assert.Equal(("Flint & Lead Shot", "$ammo_lanrovan_shot", 6f), (shot.m_name, shot.m_ammoType, shot.m_damages.m_pierce));
        Assert.Same(Prefab("BoltBone").m_shared.m_icons, shot.m_icons);
        Recipe shotRecipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "LanrovanLeadShot");
        Assert.Equal((Jotunn.Configs.CraftingStations.Workbench, 1, 20), (shotRecipe.m_craftingStation, shotRecipe.m_minStationLevel, shotRecipe.m_amount));
        Assert.Equal("Wood 2 False, Flint 2 False", Needs("LanrovanLeadShot"));

        Assert.Equal(("Dragonforged Marksman Rifle", Plugin.FirearmsSkill, "$ammo_lanrovan_shot", 6), (rifle.m_name, rifle.m_skillType, rifle.m_ammoType, rifle.m_maxQuality));
        Assert.Equal((16f, 10f, 5f), (rifle.m_damages.m_pierce, rifle.m_damagesPerLevel.m_pierce, rifle.m_damagesPerLevel.m_fire));
        // The rifle skips the bow draw and the crossbow's reload step, and with equal minimum and
        // maximum velocity it always fires at 115.
        Assert.Equal((false, false, 115f, 115f), (rifle.m_attack.m_bowDraw, rifle.m_attack.m_requiresReload, rifle.m_attack.m_projectileVel, rifle.m_attack.m_projectileVelMin));
        Assert.Same(crossbow.m_icons, rifle.m_icons);
        Assert.Equal("Wood 10 True, Flint 8 True, LeatherScraps 4 True", Needs("LanrovanFlintlockRifle"));
        Assert.Equal(("$item_crossbowarbalest", "$ammo_bolts", 120f, 0f, true), (crossbow.m_name, crossbow.m_ammoType, crossbow.m_damages.m_pierce, crossbow.m_damagesPerLevel.m_fire, crossbow.m_attack.m_requiresReload));

        ItemDrop.ItemData held = Game.Give(P, "LanrovanFlintlockRifle");
        Assert.Same(held, P.GetCurrentWeapon());
    }

    [Fact]
    public void EachShotDrawsALeadShotAndTheTenthStartsAReload() {
        ItemDrop.ItemData bolts = Game.Give(P, "BoltBone"), shots = Game.Give(P, "LanrovanLeadShot");
        Game.Give(P, "LanrovanFlintlockRifle");
        Character target = Spawn(0f, 20f);
        Assert.True(P.StartAttack());
        // The bone bolts stay at 100, so the rifle draws only lead shot, one per shot, and the
        // magazine falls from 10 to 9.
        Assert.Equal((100, 99, 9), (bolts.m_stack, shots.m_stack, Plugin.CurrentMag));
        // Skill rises by 1.5 × 1.2 = 1.8 per shot, and the target loses 16 × 1.25 = 20.
        Assert.Equal(1.5f * 1.2f, P.GetSkillLevel(Plugin.FirearmsSkill), 3);
        Assert.Equal(1000f - 16f * 1.25f, target.GetHealth(), 3);

        for (int i = 0; i < 9; i++) P.StartAttack();
        Assert.True(Plugin.IsReloading);
        // Reload times in these tests fit 7 / (1 + skill / 100): after ten shots skill is 18,
        // giving 5.93 shown as 5.9s, with 7.0s at skill 0 and 3.5s at 100.
        Assert.Equal("[Center] Reloading... (5.9s)", Engine.Output.Single());
        Assert.False(P.StartAttack());
        // While reloading an attack is refused and takes no shot, so 90 remain.
        Assert.Equal(90, shots.m_stack);
        Frame(6f);
        Assert.Equal("[TopLeft] Rifle Reloaded (10/10)", Engine.Output.Last());
        Assert.Equal(10, Plugin.CurrentMag);
    }

    [Fact]
    public void ReloadKeyWaitsOnSkillAndPuttingTheRifleAwayCancelsIt() {
        Game.Give(P, "LanrovanFlintlockRifle");
        Press(KeyCode.R);
        Plugin.CurrentMag = 4;
        TextInput.s_visible = true;
        Press(KeyCode.R);
        TextInput.s_visible = false;
        // A press with a full magazine, and one while text input is visible, must both be ignored.
        Assert.Empty(Engine.Output);
        Press(KeyCode.R);
        Assert.Equal("[Center] Reloading... (7.0s)", Engine.Output.Single());
        Game.Give(P, "SwordBronze");
        Frame();
        // Switching to the sword cancels the reload and keeps the four rounds.
        Assert.Equal((false, 4), (Plugin.IsReloading, Plugin.CurrentMag));
        P.m_skillLevels[Plugin.FirearmsSkill] = 100f;
        Game.Give(P, "LanrovanFlintlockRifle");
        Press(KeyCode.R);
        Assert.Equal("[Center] Reloading... (3.5s)", Engine.Output.Last());
    }

    [Fact]
    public void RightButtonScopesTheWheelZoomsAndTheScreenShowsTheScope() {
        Game.Give(P, "LanrovanFlintlockRifle");
        Camera camera = Object.FindObjectsOfType<Camera>().Single();
        Plugin.ScopeZoomFov = 20f;
        Input.HoldButton(1);
        Input.scrollWheel = 0.2f;
        Frame();
        // A 0.2 wheel step narrows the scope field of view from 20 to 15, and the three full steps
        // below stop at 12, which the camera takes.
        Assert.Equal((true, 15f), (Plugin.IsScoped, Plugin.ScopeZoomFov));
        for (int i = 0; i < 3; i++) { Input.HoldButton(1); Input.scrollWheel = 1f; Frame(0.1f); }
        Assert.Equal((12f, 12f), (Plugin.ScopeZoomFov, camera.fieldOfView));
        (Rect rect, string text, Color color)[] drawn = GUI.Drawn.ToArray();
        // On a 1920 × 1080 screen the scope window is a 734-pixel square, 593 + 734 + 593 across
        // and 173 + 734 + 173 down; four panels mask the rest, then 2-pixel horizontal and
        // vertical crosshair lines cross at the centre.
        Assert.Equal(new[] { "(x:0, y:0, w:593, h:1080)", "(x:1327, y:0, w:593, h:1080)", "(x:593, y:0, w:734, h:173)", "(x:593, y:907, w:734, h:173)", "(x:593, y:539, w:734, h:2)", "(x:959, y:173, w:2, h:734)" },
            drawn.Take(6).Select(d => d.rect.ToString()));
        Assert.Equal(("RGBA(0.00, 0.00, 0.00, 0.72)", "RGBA(0.95, 0.20, 0.15, 0.90)"), (drawn[0].color.ToString(), drawn[5].color.ToString()));
        Assert.Equal("CLIP: 10/10 [RMB: Scope | R: Reload]", drawn[6].text);

        Frame(0.1f);
        // A frame without the button held leaves the scope and restores 65.
        Assert.Equal((false, 65f), (Plugin.IsScoped, camera.fieldOfView));
        Plugin.CurrentMag = 5;
        Input.HoldButton(1);
        Frame(0.02f, KeyCode.R);
        Input.HoldButton(1);
        Frame(0.08f);
        // Once R has started a reload, holding the button no longer scopes, and the overlay shows
        // 6.9s.
        Assert.False(Plugin.IsScoped);
        Assert.Contains("RELOADING: 6.9s", Labels);
    }

    [Fact]
    public void FirearmDamageGrowsWithSkillAndAddsFireFromFifty() {
        ItemDrop.ItemData rifle = Prefab("LanrovanFlintlockRifle");
        P.m_skillLevels[Plugin.FirearmsSkill] = 49f;
        HitData.DamageTypes damage = rifle.GetDamage(2, 0f);
        // Damage fits a factor of 1 + 0.011 × skill: at 49 that is 1.539 on quality 2's 16 + 10
        // pierce and its 5 fire.
        Assert.Equal(26f * 1.539f, damage.m_pierce, 3);
        Assert.Equal(5f * 1.539f, damage.m_fire, 3);
        P.m_skillLevels[Plugin.FirearmsSkill] = 50f;
        damage = rifle.GetDamage(1, 0f);
        // At 50 the factor is 1.55 and a flat 15 fire appears even at quality 1.
        Assert.Equal(16f * 1.55f, damage.m_pierce, 3);
        Assert.Equal(15f, damage.m_fire, 3);
    }

    [Fact]
    public void HeldRifleIsHiddenAndRebuiltFromNinePrimitivesOnce() {
        Transform otherHand = HandOf(Spawn(1f, 0f, item: "SwordBronze"));
        Game.Give(P, "LanrovanFlintlockRifle");
        Frame();
        Frame();
        Transform held = Hand.GetChild(0);
        Assert.False(held.GetComponent<Renderer>().enabled);
        // Two frames still leave a single LanrovanRifleMesh, so the model is built only once.
        Assert.Equal(1, Enumerable.Range(0, held.childCount).Count(i => held.GetChild(i).name == "LanrovanRifleMesh"));
        Transform mesh = held.Find("LanrovanRifleMesh");
        Assert.Equal(new[] { "Stock", "Forend", "Receiver", "Barrel", "Muzzle", "Mag10", "Scope", "Bell", "Lens" }, Enumerable.Range(0, mesh.childCount).Select(i => mesh.GetChild(i).name));
        Assert.Equal((true, 0), (otherHand.GetChild(0).GetComponent<Renderer>().enabled, otherHand.GetChild(0).childCount));
    }
}
