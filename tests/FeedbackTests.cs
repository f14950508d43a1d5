/*
 * Checks the feedback given while possessing: the outline on the unit under the crosshair, and the
 * status file holding the key's counts and the last action taken.
 */
using System.IO;
using EditorPossess;
using UnityEngine;
using Xunit;

public class FeedbackTests : Session
{
    /// <summary>
    /// Turning 18 mouse units right brings the second unit under the crosshair; turning back, or
    /// pressing F to release, clears its outline.
    /// </summary>
    [Fact]
    public void OutlinesTheUnitUnderTheCrosshairUntilTheAimLeavesOrControlEnds()
    {
        UnitCreator scene = Possessing(Start());
        scene.Step("mouse 18 0");
        scene.Step("wait 60");
        Assert.NotNull(scene.Second.highlight);

        scene.Step("mouse -18 0");
        scene.Step("wait 60");
        Assert.Null(scene.Second.highlight);

        scene.Step("mouse 18 0");
        scene.Step("wait 60");
        scene.Step("F");
        Assert.Null(scene.Second.highlight);
    }

    [Fact]
    public void TheStatusFileHoldsTheCountsAndTheLastAction()
    {
        UnitCreator scene = Possessing(Start());
        scene.Step("");
        scene.Step("F");
        // Two presses so far: the one in Possessing that took control and this one that let it go.
        Assert.Equal("pressed: 2\nentered: 1\nfailed: 0\nlast action: released control (key pressed again)\n",
            File.ReadAllText(Plugin.StatusFile()));

        Object.Destroy(scene.Tested.gameObject);
        Object.Destroy(scene.Second.gameObject);
        scene.Step("");
        scene.Step("F");
        Assert.EndsWith("last action: no unit to control\n", File.ReadAllText(Plugin.StatusFile()));
    }
}
