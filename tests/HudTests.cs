/*
 * Checks the possession HUD through what GUI.Drawn records, including its labels, health bar and
 * aim dot. It also covers the setting that hides the HUD, the game's own HUD cloned onto the
 * canvas, the fallback when that prefab is gone, and how key names are shortened to fit.
 */
using System.Linq;
using System.Reflection;
using EditorPossess;
using Landfall.TABS;
using UnityEngine;
using Xunit;

public class HudTests : Session
{
    /// <summary>
    /// Keeps only entries that carry text, in the order drawn, so bars and other bare rectangles
    /// drop out.
    /// </summary>
    private static string[] Labels() => GUI.Drawn.Where(d => d.text != null).Select(d => d.text).ToArray();

    [Fact]
    public void DrawsHealthCooldownsKeysAndTheAimDot()
    {
        UnitCreator scene = Start();
        scene.Tested.data.health = 25f;
        Possessing(scene);
        scene.Step("Mouse0");

        Assert.Equal(new[] { "0", "RMB", "Space", "Leave [F] - Toggle FPS [C]" }, Labels());
        // The panel, the bar's back, then its fill.
        Assert.Equal(GUI.Drawn[1].rect.width * 0.25f, GUI.Drawn[2].rect.width, 3);
        // The aim dot, drawn last, is centred at (960, 540).
        Assert.Equal(960f, GUI.Drawn[^1].rect.center.x, 3);
        Assert.Equal(540f, GUI.Drawn[^1].rect.center.y, 3);
    }

    [Fact]
    public void ShowHudOffDrawsNone()
    {
        UnitCreator scene = Possessing(Start("ShowHud = false\n"));

        Assert.True(scene.Tested.GetComponent<GeneralInput>().hasControl);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void UseGameHudRunsACloneOfTheGamesHudOnTheCanvasUntilRelease()
    {
        UnitCreator scene = Start("UseGameHud = true\n");
        scene.Tested.data.health = 50f;
        Possessing(scene);
        scene.Step("");

        CameraAbilityPossessUI hud = Assert.Single(Object.FindObjectsOfType<CameraAbilityPossessUI>());
        Assert.Equal("EditorPossessHud", hud.name);
        Assert.Same(Object.FindObjectOfType<Canvas>().transform, hud.transform.parent);
        Assert.Same(hud.transform, hud.UI.transform.parent);
        Assert.True(hud.UI.activeSelf);
        Assert.True(hud.Dot.activeSelf);
        var cooldown = CameraAbilityPossessUI.WeaponCooldownType.cooldown;
        Assert.Equal(new[] { cooldown, cooldown, cooldown }, hud.cooldownTypes);
        // Health reaches the game's HUD as a fraction: 50 gives 0.5.
        Assert.Equal(0.5f, hud.health);
        // These follow the UpdateCooldowns order: left counter and maximum, then right counter and
        // maximum.
        Assert.Equal(new[] { 1f, 1f, 2f, 2f }, hud.cooldowns.Take(4));
        // While the game's HUD is in use, the plug-in draws nothing of its own.
        Assert.Empty(GUI.Drawn);

        scene.Step("F");
        // A destroyed object compares equal to null while its fields stay readable, so a null
        // cooldownTypes shows EndPossess was called on release.
        Assert.True(hud == null);
        Assert.Null(hud.cooldownTypes);
    }

    [Fact]
    public void UseGameHudWithoutThePrefabFallsBackToTheDrawnHud()
    {
        UnitCreator scene = Start("UseGameHud = true\n");
        Object.Destroy(scene.HudPrefab);
        Possessing(scene);

        Assert.Contains("possession HUD prefab not found - using the drawn HUD", Log);
        Assert.Contains("Leave [F] - Toggle FPS [C]", Labels());
    }

    [Fact]
    public void KeyLabelsAreShortened()
    {
        // Shorten is private and static, so it is reached through reflection; its second argument
        // is what an empty name gives.
        MethodInfo shorten = typeof(EditorPossessController).GetMethod("Shorten", BindingFlags.NonPublic | BindingFlags.Static);
        string Short(string text) => (string)shorten.Invoke(null, new object[] { text, "?" });

        // As these cases show, mouse buttons in either language become LMB, RMB or MMB, other
        // names keep their first word cut to five letters, and an empty name gives the fallback.
        Assert.Equal("LMB", Short("Left Mouse Button"));
        Assert.Equal("RMB", Short("Right Mouse Button"));
        Assert.Equal("LMB", Short("鼠标左键"));
        Assert.Equal("RMB", Short("鼠标右键"));
        Assert.Equal("MMB", Short("Middle Mouse Button"));
        Assert.Equal("Space", Short("Space"));
        Assert.Equal("Left", Short("Left Arrow"));
        Assert.Equal("Escap", Short("Escape"));
        Assert.Equal("?", Short(""));
    }
}
