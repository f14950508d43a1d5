/*
 * Checks possession in the Unit Creator: which unit the key takes, and what taking control
 * switches off or hands to the player. It also checks how release returns the view to the free
 * camera or, when the test ends, to the spinner. The rest covers how the mouse, the camera toggle,
 * the attacks and the ability key drive the possessed unit.
 */
using System.Text.RegularExpressions;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using Landfall.TABS_Input;
using UnityEngine;
using Xunit;

public class PossessionTests : Session
{
    [Fact]
    public void TheKeyTakesControlOfTheTestedUnitOnlyDuringATest()
    {
        UnitCreator scene = Start();
        GeneralInput input = scene.Tested.GetComponent<GeneralInput>();
        // Before a test has started, the key is ignored.
        scene.Step("F");
        Assert.False(input.hasControl);

        Possessing(scene);

        // Taking control switches the unit's AI off, gives its input the shared PlayerActions and
        // disables both editor cameras.
        Assert.False(scene.Tested.GetComponent<UnitAPI>().isActive);
        Assert.True(input.hasControl);
        Assert.Same(PlayerActions.Instance, input.playerActions);
        WeaponHandler weapons = scene.Tested.GetComponent<WeaponHandler>();
        Assert.False(weapons.leftWeapon.randomCooldown);
        Assert.False(weapons.rightWeapon.randomCooldown);
        Assert.False(scene.Manager.m_FreeCamera.enabled);
        Assert.False(scene.Manager.m_CameraSpinner.enabled);
        Assert.Contains("[possess] possessing 'Knight'", Log);
    }

    [Fact]
    public void WithNoUnitItSaysSoAndChangesNothing()
    {
        UnitCreator scene = Start();
        Object.Destroy(scene.Tested.gameObject);
        Object.Destroy(scene.Second.gameObject);

        Possessing(scene);

        // With both units destroyed, the key only logs; the free camera stays enabled and nothing
        // is drawn.
        Assert.Contains("[possess] no unit to control", Log);
        Assert.True(scene.Manager.m_FreeCamera.enabled);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void PicksTheUnitNearestTheCentreElseTheTestUnit()
    {
        UnitCreator scene = Start();
        // Turned 20 degrees right, the view centres on the second unit, so that unit is taken
        // rather than the test unit.
        scene.Camera.transform.rotation = Quaternion.Euler(0f, 20f, 0f);
        Possessing(scene);
        Assert.True(scene.Second.GetComponent<GeneralInput>().hasControl);

        scene.Step("");
        scene.Step("F");
        // After releasing, facing away from both units makes the key fall back to the test unit.
        scene.Camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        scene.Step("");
        scene.Step("F");
        Assert.True(scene.Tested.GetComponent<GeneralInput>().hasControl);
    }

    [Fact]
    public void TheKeyAgainReleasesAndHandsTheViewToTheFreeCamera()
    {
        UnitCreator scene = Possessing(Start());
        scene.Step("wait 30");
        Vector3 view = scene.Camera.transform.position;
        scene.Step("F");

        Assert.True(scene.Tested.GetComponent<UnitAPI>().isActive);
        Assert.False(scene.Tested.GetComponent<GeneralInput>().hasControl);
        Assert.Same(scene.Manager.m_FreeCamera.transform, scene.Camera.transform.parent);
        // Release leaves the camera where the follow view put it, now parented to the free camera.
        Near(view, scene.Camera.transform.position);
        Assert.True(scene.Manager.m_FreeCamera.enabled);
        Assert.False(scene.Manager.m_CameraSpinner.enabled);
    }

    [Fact]
    public void TheTestEndingReleasesToTheSpinnerAndKeepsMouseLookInStepForASecond()
    {
        UnitCreator scene = Possessing(Start());
        scene.Step("stop");

        Assert.True(scene.Tested.GetComponent<UnitAPI>().isActive);
        Assert.False(scene.Tested.GetComponent<GeneralInput>().hasControl);
        Transform spinner = scene.Manager.m_CameraSpinner.transform;
        Assert.Same(spinner, scene.Camera.transform.parent);
        Assert.True(scene.Manager.m_CameraSpinner.enabled);
        Assert.False(scene.Manager.m_FreeCamera.enabled);
        MouseLook look = scene.Manager.m_FreeCamera.mouseLook;
        // Right after release, mouse look copies the spinner's rotation, so it reads 30; once the
        // wait has passed it stops following, and turning the spinner to 60 leaves it at 30.
        spinner.rotation = Quaternion.Euler(0f, 30f, 0f);
        scene.Step("");
        Assert.Equal(30f, look.rotation.eulerAngles.y, 2);
        scene.Step("wait 60");
        spinner.rotation = Quaternion.Euler(0f, 60f, 0f);
        scene.Step("");
        Assert.Equal(30f, look.rotation.eulerAngles.y, 2);
    }

    [Fact]
    public void TheMouseTurnsTheViewAndTheCameraFollowsAtTheConfiguredOffset()
    {
        UnitCreator scene = Start();
        scene.Tested.transform.localScale = new Vector3(2f, 2f, 2f);
        Possessing(scene);
        // 36 mouse units times the sensitivity of 2.5 give 90 degrees of yaw, which turns the unit
        // as well.
        scene.Step("mouse 36 0");
        scene.Step("wait 60");

        Transform view = scene.Camera.transform;
        Assert.Equal(90f, view.eulerAngles.y, 2);
        Assert.Equal(90f, scene.Tested.transform.eulerAngles.y, 2);
        // Hip (0, 2, 0), then 2 x (3 back along +x, 0.9 up, 0.6 to the unit's right, -z).
        Near(new Vector3(-6f, 3.8f, -1.2f), view.position);

        scene.Step("mouse 0 100");
        // 100 units up would be 250 degrees of pitch; it is held at 80 degrees up, which reads as
        // 280.
        Assert.Equal(280f, view.eulerAngles.x, 2);
    }

    [Fact]
    public void TheCameraFollowsAtTheGamesOffsetWhenItsCameraIsLoaded()
    {
        UnitCreator scene = Start();
        GameObject asset = new GameObject("PossessionCamera");
        asset.AddComponent<PossesionCamera>().thirdPersonOffset = new Vector3(0.5f, 1f, -2f);
        StandIn.LoadAsset(asset);
        Possessing(scene);
        scene.Step("wait 60");

        // Hip (0, 1, 0) at scale 1 plus the game's offset (0.5, 1, -2), with the unit facing +z.
        Near(new Vector3(0.5f, 2f, -2f), scene.Camera.transform.position);
        Assert.Contains("using the game's third person offset (0.50, 1.00, -2.00)", Log);
    }

    [Fact]
    public void TheCameraToggleMovesTheViewToEyeLevelAndBack()
    {
        UnitCreator scene = Possessing(Start());
        scene.Step("C");
        scene.Step("wait 30");
        Near(new Vector3(0.08f, 1.84f, 0.12f), scene.Camera.transform.position);

        scene.Step("C");
        scene.Step("wait 60");
        // Back in third person: hip height 1 plus 0.9, 0.6 to the side and 3 behind gives (0.6,
        // 1.9, -3).
        Near(new Vector3(0.6f, 1.9f, -3f), scene.Camera.transform.position);
    }

    [Fact]
    public void TheAttacksFireEachHandsWeaponAlongTheViewAtItsRange()
    {
        UnitCreator scene = Possessing(Start());
        WeaponHandler weapons = scene.Tested.GetComponent<WeaponHandler>();
        Transform view = scene.Camera.transform;
        scene.Step("Mouse0");
        // Mouse0 fires the left hand's weapon at its maxRange of 2 along the view and leaves the
        // right hand untouched.
        Near(view.position + view.forward * 2f, weapons.leftWeapon.lastTarget.Value);
        Assert.Null(weapons.rightWeapon.lastTarget);

        scene.Step("Mouse1");
        Near(view.position + view.forward * 4f, weapons.rightWeapon.lastTarget.Value);
    }

    [Fact]
    public void TheAbilityKeyRunsTheAbilityAndLogsOncePerPress()
    {
        UnitCreator scene = Possessing(Start());
        EventCondition cooldown = scene.Tested.GetComponentInChildren<ConditionalEvent>().events[0].conditions[0];
        scene.Step("wait 10");
        // After the wait, the ability's cooldown counter has run past 3.
        Assert.True(cooldown.counter > 3f);

        scene.Step("Space");
        scene.Step("Space");

        // The press resets the counter, and the two Space steps together log the ability only
        // once.
        Assert.True(cooldown.counter < 0.1f);
        Assert.Single(Regex.Matches(Log, "used the unit's ability"));
    }
}
