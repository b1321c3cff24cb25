/*
 * Checks the LanrovanPassives plug-in: VRM files copied at start-up, passive bonuses for P only,
 * the F first-person camera, the G Colossal Awakening whose bonuses and size grow with defeated
 * bosses before a cooldown, its ground stomp, and hand rotation. Several tests set Plugin's static
 * flags and timers directly instead of waiting.
 */
using System.IO;
using BepInEx;
using System.Linq;
using HarmonyLib;
using LanrovanPassives;
using UnityEngine;
using Xunit;

public class LanrovanPassivesTests : World {
    [Fact]
    public void VrmFilesAreDeployedAndAFailedCopyOnlyWarns() {
        foreach (string file in new[] { "Lanrovan.vrm", "settings_Lanrovan.txt", "dwagom.vrm", "settings_dwagom.txt" })
            Assert.True(File.Exists(Path.Combine(Root, "EnhancedValheimVRM", file)), file);

        Paths.PluginPath = Path.Combine(Root, "missing");
        Plugin second = new GameObject("again").AddComponent<Plugin>();
        Paths.PluginPath = System.AppContext.BaseDirectory;
        Object.DestroyImmediate(second.gameObject);
        // A second Plugin built with a missing plug-in path cannot copy the files, so it logs a
        // single warning rather than failing; the path is restored right after.
        Assert.StartsWith("[Warning:" + Plugin.PluginName + "] VRM deploy: ", Engine.Output.Single());
        // The GUID now owns two postfixes on GetMaxCarryWeight, so unpatching and patching again
        // leaves one set for the tests that follow.
        Assert.Equal(2, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "GetMaxCarryWeight")).Postfixes.Count(p => p.owner == Plugin.PluginGUID));
        new Harmony(Plugin.PluginGUID).UnpatchAll(Plugin.PluginGUID);
        new Harmony(Plugin.PluginGUID).PatchAll(typeof(Plugin).Assembly);
    }

    [Fact]
    public void PassiveBonusesGoToTheLocalPlayerOnly() {
        Player other = new GameObject("Other").AddComponent<Player>();
        other.GetTotalFoodValue(out float otherHp, out _, out _);
        // Another Player gets the plain values: 300 carry, 0 armour, 25 food health and speed
        // factors of 1.
        Assert.Equal((300f, 0f, 25f, 1f, 1f), (other.GetMaxCarryWeight(), other.GetBodyArmor(), otherHp, other.GetJogSpeedFactor(), other.GetRunSpeedFactor()));
        Object.DestroyImmediate(other.gameObject);

        P.GetTotalFoodValue(out float hp, out _, out _);
        // P gets double carry weight, 20 armour, 50 more food health and a 1.2 speed factor.
        Assert.Equal((600f, 20f, 75f, 1.2f, 1.2f), (P.GetMaxCarryWeight(), P.GetBodyArmor(), hp, P.GetJogSpeedFactor(), P.GetRunSpeedFactor()));
        P.Jump();
        Assert.Equal(9.6f, P.GetVelocity().y, 3);
        Assert.Equal(35f * 1.25f, Game.Give(P, "SwordBronze").GetDamage(1, 0f).m_slash, 3);
        Assert.Equal(120f * 1.1f, Game.Give(P, "CrossbowArbalest").GetDamage(1, 0f).m_pierce, 3);
        P.Damage(new HitData { m_damage = { m_fire = 40f, m_frost = 40f, m_lightning = 40f, m_poison = 40f, m_blunt = 40f } });
        // Fire, frost, lightning and poison are halved to 20 each while blunt counts in full,
        // after melee slash was raised by 1.25 and crossbow pierce by 1.1.
        Assert.Equal(1000f - 40f - 4 * 20f, P.GetHealth(), 3);
        GameCamera camera = Object.FindObjectsOfType<GameCamera>().Single();
        Assert.Equal((1.4f, 8.5f), (camera.m_minDistance, camera.m_maxDistance));
    }

    [Fact]
    public void AwakeningRaisesTheBonusesWithTheBosses() {
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        Plugin.AwakeningActive = true;
        P.GetTotalFoodValue(out float hp, out _, out _);
        // With two bosses and Awakening active carry doubles again to 1200, armour is 80 and speed
        // 1.45, while food health stays 75.
        Assert.Equal((1200f, 80f, 75f, 1.45f, 1.45f), (P.GetMaxCarryWeight(), P.GetBodyArmor(), hp, P.GetJogSpeedFactor(), P.GetRunSpeedFactor()));
        P.Jump();
        Assert.Equal(12f, P.GetVelocity().y, 3);
        // The jump goes from 9.6 to 12 and melee slash gets a further factor of 2.9.
        Assert.Equal(35f * 1.25f * 2.9f, Game.Give(P, "SwordBronze").GetDamage(1, 0f).m_slash, 3);
    }

    [Fact]
    public void FirstPersonTogglesAndPutsTheCameraAtTheEyes() {
        Press(KeyCode.F);
        Assert.Equal("[TopLeft] Camera: First-Person [F]", Engine.Output.Single());
        Transform camera = Object.FindObjectsOfType<GameCamera>().Single().transform;
        Assert.Equal(new Vector3(0f, 2.15f, 0.38f).ToString(), camera.position.ToString());
        Plugin.AwakeningActive = true;
        Plugin.AwakeningTimer = 30f;
        P.m_lookDir = new Vector3(1f, 0f, 0f);
        Frame();
        // Awakened with no bosses and looking along +X, the eye offset of 2.15 up and 0.38 ahead
        // is scaled by 2.8 and turned to +X, with a yaw of 90.
        Assert.Equal(new Vector3(0.38f * 2.8f, 2.15f * 2.8f, 0f).ToString(), camera.position.ToString());
        Assert.Equal(90f, camera.rotation.eulerAngles.y, 3);

        Chat.instance.m_focused = true;
        Frame(0.02f, KeyCode.F, KeyCode.G);
        Chat.instance.m_focused = false;
        Press(KeyCode.F);
        // F and G pressed while chat is focused do nothing, so the next F only switches back to
        // third person.
        Assert.Equal(new[] { "[TopLeft] Camera: First-Person [F]", "[TopLeft] Camera: Third-Person [F]" }, Engine.Output);
    }

    [Fact]
    public void AwakeningLastsWithTheBossesThenCoolsDown() {
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Press(KeyCode.G);
        Assert.Equal("[Center] COLOSSAL AWAKENING! (35s | 3.2x Size)", Engine.Output.Single());
        Frame(0.98f);
        Assert.Contains("COLOSSAL AWAKENING: 34.0s", Labels);
        Frame(34f);
        Assert.Equal("[TopLeft] Colossal Dragon Awakening Ended", Engine.Output.Last());
        Assert.Contains("Awakening Cooldown: 85s", Labels);
        Press(KeyCode.G);
        // One boss down gives 35 s at 3.2 × size; when it ends an 85 s cooldown starts and G is
        // refused meanwhile.
        Assert.Equal("[TopLeft] Awakening Recharging: 85s", Engine.Output.Last());

        Plugin.CooldownTimer = 0f;
        Press(KeyCode.G);
        // Death ends a running awakening.
        P.m_health = 0f;
        Frame();
        Assert.False(Plugin.AwakeningActive);
    }

    [Fact]
    public void StompHitsWhatIsAroundButNeverThePlayerTamedPiecesOrRafts() {
        Character boar = Spawn(3f, 0f), tamed = Spawn(0f, 3f, tamed: true), far = Spawn(5.5f, 0f);
        Destructible[] things = new[] { "Tree", "Rock", "Piece", "Raft" }.Select(n => Game.Spawn(n, new Vector3(-2f, 0f, 0f), false).GetComponent<Destructible>()).ToArray();
        Plugin.AwakeningActive = true;
        Plugin.AwakeningTimer = 30f;
        Frame();
        // Standing still stomps nothing; the 0.6 horizontal velocity set next sets a stomp off.
        Assert.Equal(1000f, boar.GetHealth());

        P.GetComponent<Rigidbody>().velocity = new Vector3(0.6f, 0f, 0f);
        Frame(0.25f);
        // With no bosses a stomp deals 690 to the boar 3 away and to the tree and rock 2 away,
        // sparing the piece, the raft, the tamed target, the one at 5.5 and P.
        Assert.Equal(1000f - 690f, boar.GetHealth(), 3);
        Assert.Equal(new[] { 310f, 310f, 1000f, 1000f }, things.Select(t => t.m_health));
        Assert.Equal((1000f, 1000f, 1000f), (tamed.GetHealth(), far.GetHealth(), P.GetHealth()));

        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Frame(0.25f);
        Assert.True(boar.IsDead());
        Assert.Equal(1000f - 765f, far.GetHealth(), 3);
        // With one boss the stomp deals 765, reaches 5.5 and destroys the tree already at 310.
        Assert.False(things[0]);
    }

    [Fact]
    public void ModelGrowsWhileAwakenedAndHandsTurn() {
        Character near = Spawn(1f, 0f);
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Plugin.AwakeningActive = true;
        Plugin.AwakeningTimer = 30f;
        for (int i = 0; i < 50; i++) Frame(0.1f);
        // After five seconds awakened with one boss the scale is near 3.15 on its way to 3.2,
        // while the nearby character, once moved off, keeps scale 1.
        Assert.Equal(3.15f, P.transform.localScale.x, 2);
        near.transform.position = new Vector3(5f, 0f, 0f);
        Frame();
        Assert.Equal(1f, near.transform.localScale.x);
        Plugin.AwakeningActive = false;
        for (int i = 0; i < 50; i++) Frame(0.1f);
        Assert.Equal(1f, P.transform.localScale.x, 2);
        Transform[] hands = P.GetComponentsInChildren<Transform>(true).Where(t => t.name.Contains("Hand_Attach")).ToArray();
        // The two hand attach points are turned -90 and 90 degrees about Z.
        Assert.Equal(new[] { -90f, 90f }, hands.Select(h => h.localRotation.eulerAngles.z));
    }
}
