/*
 * Checks the DalmeDex plug-in through the World base class: the saber item, its Lightsaber skill,
 * recipe and four generated sound clips, the X power kick, the C retract and ignite toggle, and
 * how damage and skill gain follow ignition and skill level. Tests drive input and time with Press
 * and Frame and read Engine.Output, health, hand transforms and damages.
 */
using System.Linq;
using System.Reflection;
using DalmeDex;
using UnityEngine;
using Xunit;

public class DalmeDexTests : World {
    /// <summary>
    /// Reads a private static AudioClip field of Plugin by reflection and formats name, sample
    /// count and frequency; at 22050 Hz, 11025 samples last half a second and 7350 a third.
    /// </summary>
    static string Clip(string field) {
        AudioClip clip = (AudioClip)typeof(Plugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return $"{clip.name} {clip.samples} {clip.frequency}";
    }

    [Fact]
    public void SaberSkillItemAndSoundsAreMadeAtStart() {
        Assert.Equal("Lightsaber", Skills.GetName(Plugin.SaberSkill));
        ItemDrop.ItemData.SharedData saber = Prefab("CalteviaPurpleSaber").m_shared, bronze = Prefab("SwordBronze").m_shared;
        Assert.Equal(("Amethyst Plasma Saber", Plugin.SaberSkill, 6), (saber.m_name, saber.m_skillType, saber.m_maxQuality));
        Assert.Equal((10f, 2f, 10f, 5f), (saber.m_damages.m_slash, saber.m_damages.m_lightning, saber.m_damagesPerLevel.m_slash, saber.m_damagesPerLevel.m_lightning));
        Assert.Same(bronze.m_icons, saber.m_icons);
        Assert.Equal("Wood 4 True, Flint 4 True, Resin 2 True", Needs("CalteviaPurpleSaber"));
        // The bronze sword's own values are rechecked so that the saber's settings cannot leak
        // into the sword whose icon array it shares.
        Assert.Equal(("$item_swordbronze", Skills.SkillType.Swords, 35f, 0f), (bronze.m_name, bronze.m_skillType, bronze.m_damages.m_slash, bronze.m_damages.m_lightning));
        Assert.Equal(new[] { "SaberIgnite 11025 22050", "SaberRetract 11025 22050", "SaberHum 22050 22050", "SaberSwing 7350 22050" },
            new[] { "_igniteClip", "_retractClip", "_humClip", "_swingClip" }.Select(Clip));
        Assert.Equal("Amethyst Plasma Saber", Game.Give(P, "CalteviaPurpleSaber").m_shared.m_name);
        Assert.Same(P.GetInventory().GetAllItems().Last(), P.GetCurrentWeapon());
    }

    [Fact]
    public void PowerKickThrowsWhatIsInFrontThenRecharges() {
        Character[] targets = { Spawn(0f, 3f), Spawn(4f, 1f), Spawn(0f, 5f), Spawn(0f, 2f, tamed: true) };
        Chat.instance.m_focused = true;
        Press(KeyCode.X);
        Chat.instance.m_focused = false;
        Assert.Empty(Engine.Output);
        Press(KeyCode.X);
        Assert.Equal("[Center] DRAGON POWER KICK!", Engine.Output.Single());
        // Only the target spawned at (0, 3) loses 25; the side, farther and tamed ones keep 1000.
        Assert.Equal(new[] { 975f, 1000f, 1000f, 1000f }, targets.Select(t => t.GetHealth()));
        Assert.Equal("(0.00, 18.00, 42.00)", targets[0].GetVelocity().ToString());
        Frame(0.08f);
        Press(KeyCode.X);
        // 0.08 s after the kick 7.9s remains, which fits an 8 s cooldown shown to one decimal.
        Assert.Equal("[TopLeft] Dragon Kick Recharging: 7.9s", Engine.Output.Last());
    }

    [Fact]
    public void SaberHumsRetractsAndIgnitesWithItsSoundsAndBlade() {
        Transform otherHand = HandOf(Spawn(1f, 0f, item: "SwordBronze"));
        Game.Give(P, "SwordBronze");
        Frame();
        Engine.Output.Clear();
        Game.Give(P, "CalteviaPurpleSaber");
        Frame();
        Assert.Equal("sound: SaberHum (loop)", Engine.Output.Single());
        Transform held = Hand.GetChild(0), pivot = held.Find("DalmeDexMesh").Find("BladePivot");
        // The held copy's renderer is off with the saber mesh built under it, while the other
        // character's sword keeps its renderer and gets no children.
        Assert.False(held.GetComponent<Renderer>().enabled);
        Assert.Equal((3, 2), (held.Find("DalmeDexMesh").childCount, pivot.childCount));
        Assert.Equal((true, 0), (otherHand.GetChild(0).GetComponent<Renderer>().enabled, otherHand.GetChild(0).childCount));

        Press(KeyCode.C);
        Frame(0.14f);
        Assert.True(pivot.gameObject.activeInHierarchy);
        Frame(0.02f);
        // The retract finishes between 0.14 and 0.16 s, after which the blade is inactive and the
        // hum has stopped.
        Assert.False(pivot.gameObject.activeInHierarchy);
        Assert.False(P.GetComponent<AudioSource>().isPlaying);
        Press(KeyCode.C);
        Frame(0.2f);
        Assert.Equal(1f, pivot.localScale.y);
        P.StartAttack();
        // The whole output in order: hum on equip, retract sound and message, ignite sound and
        // message, hum again, then the swing sound of the attack.
        Assert.Equal(new[] { "sound: SaberHum (loop)", "sound: SaberRetract", "[TopLeft] Lightsaber: Retracted [C]", "sound: SaberIgnite", "[TopLeft] Lightsaber: Ignited [C]", "sound: SaberHum (loop)", "sound: SaberSwing" }, Engine.Output);
        Game.Give(P, "SwordBronze");
        Frame();
        Assert.False(P.GetComponent<AudioSource>().isPlaying);
    }

    [Fact]
    public void SaberDamageFollowsSkillAndIgnitionAndHitsRaiseTheSkill() {
        ItemDrop.ItemData saber = Prefab("CalteviaPurpleSaber");
        P.m_skillLevels[Plugin.SaberSkill] = 50f;
        HitData.DamageTypes damage = saber.GetDamage(2, 0f);
        // At skill 50 and quality 2 the slash of 10 + 10 and lightning of 2 + 5 are scaled by
        // 1.55, and fire is a flat 15.
        Assert.Equal(Round(20f * 1.55f, 7f * 1.55f, 15f), Round(damage.m_slash, damage.m_lightning, damage.m_fire));
        Plugin.BladeIgnited = false;
        damage = saber.GetDamage(2, 0f);
        // With the blade retracted only 2 blunt is left.
        Assert.Equal(new[] { 0f, 0f, 2f, 0f }, new[] { damage.m_slash, damage.m_lightning, damage.m_blunt, damage.m_fire });
        Plugin.BladeIgnited = true;

        Game.Give(P, "CalteviaPurpleSaber");
        Character target = Spawn(0f, 2f);
        P.m_skillLevels.Clear();
        P.StartAttack();
        Assert.True(target.GetHealth() < 1000f);
        Assert.Equal(1.95f, P.GetSkillLevel(Plugin.SaberSkill), 3);
        Press(KeyCode.X);
        // From a cleared skill one saber hit gives 1.95 and the kick adds the same again, 3.9.
        Assert.Equal(3.9f, P.GetSkillLevel(Plugin.SaberSkill), 3);
    }
}
