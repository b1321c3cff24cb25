/*
 * Checks the LanrovanLineage plug-in: the K wheel that frees the cursor and picks a bloodline by
 * mouse position, one lock per era kept across death, the V breath with its cooldown and a
 * different reach per line, each line's passives and the HUD text. Boss global keys such as
 * defeated_eikthyr move the era on.
 */
using System.IO;
using System.Linq;
using LanrovanLineage;
using UnityEngine;
using Xunit;

public class LanrovanLineageTests : World {
    /// <summary>
    /// Opens the wheel, clicks at the given point and runs a frame to handle the click.
    /// </summary>
    static void Click(float x, float y) {
        Press(KeyCode.K);
        Input.mousePosition = new Vector3(x, y, 0f);
        Input.ClickButton(0);
        Frame();
    }

    [Fact]
    public void WheelLocksALineForTheEraAndKeepsIt() {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        Press(KeyCode.K);
        Assert.Equal((true, CursorLockMode.None, true), (Plugin.WheelOpen, Cursor.lockState, Cursor.visible));
        // A point 20 pixels from (960, 540) selects nothing, while points at y 800, x 1200, y 300
        // and x 700 select Flame, Storm, Frost and Venom.
        foreach ((float x, float y, Bloodline line) in new[] { (980f, 550f, Bloodline.None), (960f, 800f, Bloodline.Flame), (1200f, 540f, Bloodline.Storm), (960f, 300f, Bloodline.Frost), (700f, 540f, Bloodline.Venom) }) {
            Input.mousePosition = new Vector3(x, y, 0f);
            Frame();
            Assert.Equal(line, Plugin.HoveredLine);
        }
        Assert.Equal(new[] { 214f, 214f, 214f, 230f, 240f }, GUI.Drawn.Where(d => d.text == null).Select(d => d.rect.width));
        Assert.Contains("Era I: Meadows\nClick Wedge to Lock\n([K] Close)", Labels);
        Press(KeyCode.K);

        Click(960f, 800f);
        Assert.Equal("[Center] Flame Bloodline Locked for Era I: Meadows!", Engine.Output.Last());
        // The lock is written to the PlayerPrefs file under the LanrovanLine_Player key.
        Assert.Contains("LanrovanLine_Player\t1", File.ReadAllLines(Path.Combine(Root, "PlayerPrefs.txt")));
        Click(1200f, 540f);
        Assert.Equal("[TopLeft] Already locked Flame for Era I: Meadows", Engine.Output.Last());
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Click(1200f, 540f);
        // A second lock in the same era is refused, and the defeated_eikthyr key opens Era II,
        // where Storm is accepted.
        Assert.Equal("[Center] Storm Bloodline Locked for Era II: Black Forest!", Engine.Output.Last());

        Plugin.ActiveLine = Bloodline.None;
        P.m_health = 0f;
        Frame();
        P.m_health = P.m_maxHealth;
        Frame();
        // After death and recovery the saved lock restores Storm although ActiveLine was cleared.
        Assert.Equal((Bloodline.Storm, 2), (Plugin.ActiveLine, Plugin.LockedEra));
    }

    [Fact]
    public void FlameBreathHitsItsConeThenRecharges() {
        Press(KeyCode.V);
        // Without a line, V only prompts to open the wheel.
        Assert.Equal("[TopLeft] Press [K] to open Bloodline Wheel first!", Engine.Output.Single());
        Plugin.ActiveLine = Bloodline.Flame;
        Character[] targets = { Spawn(0f, 5f), Spawn(5f, 3f), Spawn(0f, 10f), Spawn(0f, 4f, tamed: true) };
        Press(KeyCode.V);
        Assert.Equal("[Center] Flame SPECIAL ATTACK!", Engine.Output.Last());
        // Only the target straight ahead at 5 loses 35; the side, farther and tamed ones keep
        // 1000, as does P.
        Assert.Equal(new[] { 1000f - 35f, 1000f, 1000f, 1000f }, targets.Select(t => t.GetHealth()));
        Assert.Equal(1000f, P.GetHealth());
        Frame(1f);
        Press(KeyCode.V);
        // One second after use 11.0s remains, which fits a 12 s cooldown; the HUD test reads 11.5s
        // after half a second.
        Assert.Equal("[TopLeft] Breath Recharging: 11.0s", Engine.Output.Last());
    }

    [Fact]
    public void StormFrostAndVenomBreathsReachTheirOwnShapes() {
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        foreach ((Bloodline line, float[] taken) in new[] { (Bloodline.Storm, new[] { 67.2f, 0f, 0f }), (Bloodline.Frost, new[] { 0f, 64.4f, 0f }), (Bloodline.Venom, new[] { 0f, 0f, 72.8f }) }) {
            Character[] targets = { Spawn(0f, 14f), Spawn(0f, -5f), Spawn(5f, 8f) };
            Plugin.ActiveLine = line;
            Plugin.SpecialCooldown = 0f;
            Press(KeyCode.V);
            // With the Era II key, Storm reaches only the target 14 ahead, Frost only the one 5
            // behind and Venom only the one off to the side, for 67.2, 64.4 and 72.8.
            Assert.Equal(taken, Round(targets.Select(t => 1000f - t.GetHealth()).ToArray()));
            foreach (Character t in targets) Object.DestroyImmediate(t.gameObject);
        }
    }

    [Fact]
    public void EachLineGivesItsPassives() {
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Frame();
        ItemDrop.ItemData sword = Game.Give(P, "SwordBronze"), crossbow = Game.Give(P, "CrossbowArbalest"), rifle = Game.Give(P, "LanrovanFlintlockRifle");
        Plugin.ActiveLine = Bloodline.Frost;
        // Frost adds 24 armour to the base 20.
        Assert.Equal(20f + 24f, P.GetBodyArmor());
        // Part 001's own multipliers run after these bonuses.
        Plugin.ActiveLine = Bloodline.Storm;
        Assert.Equal(1.2f * 1.1f, P.GetRunSpeedFactor(), 3);
        // Storm adds lightning to the crossbow and rifle but not the sword, and Flame adds 15 fire
        // to the sword only.
        Assert.Equal(new[] { 0f, 13.2f, 15f }, Round(sword.GetDamage(1, 0f).m_lightning, crossbow.GetDamage(1, 0f).m_lightning, rifle.GetDamage(1, 0f).m_lightning));
        Plugin.ActiveLine = Bloodline.Flame;
        Assert.Equal(new[] { 15f, 0f, 0f }, Round(sword.GetDamage(1, 0f).m_fire, crossbow.GetDamage(1, 0f).m_fire, rifle.GetDamage(1, 0f).m_fire));
        P.Damage(new HitData { m_damage = { m_frost = 40f, m_poison = 40f } });
        // Under Flame the 40 frost costs only 5 while the 40 poison still costs 20.
        Assert.Equal(1000f - 5f - 20f, P.GetHealth(), 3);

        Plugin.ActiveLine = Bloodline.Venom;
        P.Damage(new HitData { m_damage = { m_poison = 40f } });
        Assert.Equal(975f, P.GetHealth(), 3);
        Frame(1f);
        // Venom makes 40 poison cost 25, and a second later 3 health has come back.
        Assert.Equal(978f, P.GetHealth(), 3);
    }

    [Fact]
    public void HudShowsTheLineAndTheBreath() {
        Frame();
        Assert.Contains("Dragonborn Lineage: Press [K] to Choose", Labels);
        Plugin.ActiveLine = Bloodline.Flame;
        Frame();
        Assert.Contains("Flame (Era I: Meadows) | [V] Ready | [K] Wheel", Labels);
        Press(KeyCode.V);
        Frame(0.5f);
        Assert.Contains("Flame (Era I: Meadows) | [V] 11.5s", Labels);
    }
}
