using System.Reflection;
using MMO.Client;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MMO.Tests;

[Collection("Engine")]
public class CombatJobTests
{
    [Fact]
    public void AbilityKeysCastAxeSwipeWithItsTelegraphAndPlaceFrozenRain()
    {
        using var harness = new ClientHarness();
        DevelopmentPlayerView player = ClientInput.ConnectLocalPlayer(harness);

        ClientInput.Press(harness, Keyboard.current.digit1Key);
        // The server counts every ability command it receives, so exactly one must arrive after
        // key 1.
        Assert.True(harness.RunUntil(() => harness.Server!.ReceivedAbilityCommands == 1, 60));
        Assert.Equal(AbilityId.AxeSwipe, harness.Server!.LastAbilityCommand.AbilityId);
        DevelopmentArcTelegraph? telegraph = null;
        // The lambda assigns the telegraph so the parent check below can use it. The telegraph
        // must exist, be active and have started progressing.
        Assert.True(harness.RunUntil(() => (telegraph = Telegraph(player)) != null && telegraph.gameObject.activeSelf &&
                                           telegraph.Progress > 0f, 60));
        Assert.Same(player.transform, telegraph!.transform.parent);

        // The cursor is placed on the ground 3 m ahead before key 2, so the indicator starts
        // there.
        Mouse.current.position.SetValue(ClientInput.ScreenPoint(new Vector3(0f, 0f, 3f)));
        ClientInput.Press(harness, Keyboard.current.digit2Key);
        // One more frame so the HUD is drawn in placement mode.
        harness.RunFrames(1);
        Assert.Contains("Frozen Rain: LMB place | RMB/Esc cancel", harness.Hud);
        var indicator = harness.GetField<DevelopmentGroundTargetIndicator>("_groundTargetIndicator");
        Assert.True(indicator.gameObject.activeSelf);
        Assert.Equal(3f, indicator.transform.position.z, 0.05f);

        ClientInput.Press(harness, Mouse.current.leftButton);
        Assert.True(harness.RunUntil(() => harness.Server.ReceivedAbilityCommands == 2, 60));
        AbilityCommand command = harness.Server.LastAbilityCommand;
        Assert.Equal((AbilityId.FrozenRain, AbilityCommandTargetKind.GroundPoint), (command.AbilityId, command.TargetKind));
        // Millimetres: 3 m ± 5 cm, the same tolerance the indicator check uses.
        Assert.InRange(command.TargetZMillimetres, 2950, 3050);
        Assert.False(indicator.gameObject.activeSelf);
        Assert.True(harness.RunUntil(() => harness.Client.HasRenderableFrozenRain, 60));
        DevelopmentFrozenRainView view =
            harness.GetField<Dictionary<uint, DevelopmentFrozenRainView>>("_areaEffectViews").Values.Single();
        Assert.Equal(3f, view.transform.position.z, 0.05f);
    }

    [Fact]
    public void FrozenRainTargetingSendsNothingOnAWallOrWhenCancelled()
    {
        using var harness = new ClientHarness();
        ClientInput.ConnectLocalPlayer(harness);
        var indicator = harness.GetField<DevelopmentGroundTargetIndicator>("_groundTargetIndicator");

        // The arena wall 5 m ahead is no ground: the click places nothing, and key 1 casts nothing
        // while the area is being placed.
        Mouse.current.position.SetValue(ClientInput.ScreenPoint(new Vector3(0f, 1f, 5f)));
        ClientInput.Press(harness, Keyboard.current.digit2Key);
        ClientInput.Press(harness, Keyboard.current.digit1Key);
        ClientInput.Press(harness, Mouse.current.leftButton);
        Assert.True(indicator.gameObject.activeSelf);
        // The click left placement active because the aimed point was marked invalid.
        Assert.False(harness.GetField<bool>("_groundTargetIsValid"));

        ClientInput.Press(harness, Keyboard.current.escapeKey);
        Assert.DoesNotContain("Frozen Rain: LMB place", harness.Hud);
        Assert.False(indicator.gameObject.activeSelf);

        // A right click that cancels the placement over the merchant in range does not interact with her.
        Mouse.current.position.SetValue(ClientInput.ScreenPoint(WorldJobTests.Merchant));
        ClientInput.Press(harness, Keyboard.current.digit2Key);
        Assert.Contains("Frozen Rain: LMB place", harness.Hud);
        // This right click only cancels the placement.
        ClientInput.Press(harness, Mouse.current.rightButton);
        Assert.DoesNotContain("Frozen Rain: LMB place", harness.Hud);
        Assert.False(indicator.gameObject.activeSelf);

        // Ten frames give any stray command time to arrive. Neither an ability command nor an
        // interaction request may reach the server.
        harness.RunFrames(10);
        Assert.Equal((0UL, 0UL), (harness.Server!.ReceivedAbilityCommands, harness.Server.ReceivedInteractionRequests));

        // An Esc that cancels the placement leaves the merchant's window open; the next Esc closes it.
        ClientInput.Press(harness, Mouse.current.rightButton);
        Assert.True(harness.RunUntil(() => harness.Hud.Contains("Händler-Testfenster"), 60));
        Mouse.current.position.SetValue(ClientInput.ScreenPoint(new Vector3(0f, 0f, 3f)));
        ClientInput.Press(harness, Keyboard.current.digit2Key);
        // This Esc cancels only the placement. The next Esc, with nothing to cancel, closes the
        // window.
        ClientInput.Press(harness, Keyboard.current.escapeKey);
        harness.RunFrames(1);
        Assert.DoesNotContain("Frozen Rain: LMB place", harness.Hud);
        Assert.Contains("Händler-Testfenster", harness.Hud);
        ClientInput.Press(harness, Keyboard.current.escapeKey);
        harness.RunFrames(1);
        Assert.DoesNotContain("Händler-Testfenster", harness.Hud);
    }

    [Fact]
    public void AxeSwipeHitsOnBothDummiesFlashThemAndShowCombatText()
    {
        using var harness = new ClientHarness();
        ClientInput.ConnectLocalPlayer(harness);
        // Tab selects a dummy before key 1 casts.
        ClientInput.Press(harness, Keyboard.current.tabKey);
        ClientInput.Press(harness, Keyboard.current.digit1Key);

        var npcs = harness.GetField<Dictionary<ulong, DevelopmentNpcView>>("_npcViews");
        // Reads each NPC view's private body material, whose colour shows the hit flash.
        Material Body(ulong dummy) => (Material)typeof(DevelopmentNpcView)
            .GetField("_bodyMaterial", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(npcs[dummy])!;
        Assert.True(harness.RunUntil(() => Body(1101).color.Equals(Color.white) && Body(1102).color.Equals(Color.white), 150));
        // ActiveEntries is a static count, so exactly one text per dummy must be alive.
        Assert.True(harness.RunUntil(() => DevelopmentFloatingCombatText.ActiveEntries == 2, 30));
        // The entries are paired with the dummies in creation order. Each must read "5", sit
        // within 0.2 m of its dummy horizontally and float above 2.2 m.
        foreach ((string entryName, ulong dummy) in new[] { ("DamageText_00", 1101UL), ("DamageText_01", 1102UL) })
        {
            Transform entry = GameObject.Find(entryName).transform;
            Assert.Equal("5", entry.GetComponent<TextMesh>().text);
            Assert.True(Mathf.Abs(entry.position.x - npcs[dummy].transform.position.x) < 0.2f && entry.position.y > 2.2f,
                entryName);
        }
        // 95 of 100 matches one 5-point hit on the targeted dummy.
        Assert.True(harness.RunUntil(() => harness.Hud.Contains("95 / 100"), 30));
    }

    /// <summary>
    /// CombatTelegraph is a non-public property, so it is read by reflection. It can be null.
    /// </summary>
    private static DevelopmentArcTelegraph? Telegraph(DevelopmentPlayerView player) =>
        (DevelopmentArcTelegraph?)typeof(DevelopmentPlayerView)
            .GetProperty("CombatTelegraph", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(player);
}
