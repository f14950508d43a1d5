/*
 * Checks loading: the settings bound with their defaults or read from the config file, the one
 * controller kept across scene loads, and the loaded message, logged at Info or at Debug when
 * verbose logging is off.
 */
using EditorPossess;
using Landfall.TABS;
using UnityEngine;
using Xunit;

public class LoadTests : Session
{
    [Fact]
    public void BindsTheDefaultsAndLeavesOnePersistentController()
    {
        Start();

        Assert.True(Plugin.CfgEnabled.Value);
        Assert.True(Plugin.CfgShowHud.Value);
        Assert.False(Plugin.CfgUseGameHud.Value);
        Assert.Equal(2.5f, Plugin.CfgLookSensitivity.Value);
        Assert.Equal(3f, Plugin.CfgCameraDistance.Value);
        Assert.Equal(0.9f, Plugin.CfgCameraHeight.Value);
        Assert.Equal(0.6f, Plugin.CfgCameraSide.Value);
        Assert.True(Plugin.CfgVerbose.Value);
        EditorPossessController controller = Assert.Single(Resources.FindObjectsOfTypeAll<EditorPossessController>());
        Assert.Equal("EditorPossess", controller.name);
        // The controller sits in the DontDestroyOnLoad scene, so it survives scene changes.
        Assert.Equal("DontDestroyOnLoad", controller.gameObject.scene.name);
        Assert.Contains("[Info: Editor Possess] Editor Possess 4.6.0 loaded.", Log);
    }

    [Fact]
    public void TakesTheConfigFileAndStaysIdleWhenDisabled()
    {
        // With Enabled off, the key does nothing even during a test.
        UnitCreator scene = Possessing(Start("Enabled = false\nVerboseLogging = false\nLookSensitivity = 4\n"));

        Assert.Equal(4f, Plugin.CfgLookSensitivity.Value);
        Assert.Contains("[Debug: Editor Possess] Editor Possess 4.6.0 loaded.", Log);
        Assert.False(scene.Tested.GetComponent<GeneralInput>().hasControl);
    }
}
