/*
 * Lets the player take direct control of a unit while it is being tested in the unit editor, and
 * hands control back when the key is pressed again or the test ends. Update finds the editor
 * manager and reads the toggle key, while Enter saves and switches off the editor camera controls,
 * turns off the unit's AI and gives its GeneralInput control. Each LateUpdate, Drive turns mouse
 * or pad aim into yaw and pitch, places the camera, turns the unit and fires weapons or abilities.
 * Exit undoes the session in two ways, depending on whether the test is still running. The HUD is
 * either a clone of the game's possession UI or, when that is absent, one drawn in OnGUI from the
 * same cooldown data.
 */
using System;
using System.Reflection;
using HarmonyLib;
using InControl;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using Landfall.TABS_Input;

namespace EditorPossess
{
    // Gives the player control of the unit being tested in the unit editor.
    //
    // The unit's AI is switched off and GeneralInput gets control; the
    // facing comes from the camera, which follows the unit.
    //
    // Inputs: F drops or gets control, the mouse aims the camera, the two
    // attack keys fire the weapons and the third key uses the unit's
    // ability, C changes the view.
    internal class EditorPossessController : MonoBehaviour
    {
        /// <summary>
        /// Editor references. The manager comes from the throttled scan in Update, and Enter takes
        /// the camera, free camera and spinner from it.
        /// </summary>
        private UnitEditorManager _manager;
        private Unit _unit;
        private Camera _camera;
        private UnitEditorFreeCamera _freeCamera;
        private CameraSpinner _spinner;

        /// <summary>
        /// Per-session parts of the controlled unit, set in Enter and set back to null at the end
        /// of Exit.
        /// </summary>
        private GeneralInput _input;
        private UnitAPI _api;
        private WeaponHandler _weapons;

        /// <summary>
        /// Editor camera state captured in Enter. When Exit restores the camera, it sets the free
        /// camera and spinner enabled flags back from _savedFreeCamera and _savedSpinner.
        /// </summary>
        private Transform _savedParent;
        private Vector3 _savedPosition;
        private Quaternion _savedRotation;
        private bool _savedFreeCamera;
        private bool _savedSpinner;
        /// <summary>
        /// Set on the first frame the ability key goes down and cleared once the key is released,
        /// so one hold logs one ability use.
        /// </summary>
        private bool _combatPressedOnce;

        /// <summary>
        /// Camera angles in degrees, built up from aim input. Drive keeps pitch within -80..80, and
        /// the unit is turned by yaw only.
        /// </summary>
        private float _yaw;
        private float _pitch;
        /// <summary>
        /// Only this flag gates LateUpdate. Enter sets it last, after every setup step has run, and
        /// Exit clears it first.
        /// </summary>
        private bool _possessing;
        private bool _firstPerson;
        /// <summary>
        /// Unscaled time of the next manager lookup. _lookSyncUntil is the unscaled time until
        /// which mouse-look is kept in sync after a test ends.
        /// </summary>
        private float _nextScan;
        private float _lookSyncUntil;

        // Feedback, so "nothing happened" always has a reason.
        private int _pressed;
        /// <summary>
        /// _pressed counts toggle presses during a test, _entered counts sessions started, and
        /// _failed counts exceptions caught in Update. WriteStatus reports all three.
        /// </summary>
        private int _entered;
        private int _failed;
        private string _lastAction = "none yet";

        /// <summary>
        /// Reflection handle to the manager's non-public field. It is null when the field cannot be
        /// found, and FindTestUnit checks for that.
        /// </summary>
        private static readonly FieldInfo SpawnedTestUnitField =
            AccessTools.Field(typeof(UnitEditorManager), "spawnedTestUnit");

        /// <summary>
        /// Per-frame entry point. It finds the manager, ends a session when testing stops, and
        /// toggles possession on the key.
        /// </summary>
        private void Update()
        {
            // When the plugin is turned off in config nothing runs, not even the end-of-test
            // release, so a session can stay open while the flag is off.
            if (!Plugin.CfgEnabled.Value)
            {
                return;
            }

            try
            {
                // Looks the manager up at most twice a second. Unscaled time keeps the scan going
                // while the game's time scale is zero.
                if (Time.unscaledTime >= _nextScan)
                {
                    _nextScan = Time.unscaledTime + 0.5f;
                    // Unity's overloaded == treats a destroyed manager as null, so leaving and
                    // reopening the editor leads to a new lookup.
                    if (_manager == null)
                    {
                        _manager = FindObjectOfType<UnitEditorManager>();
                    }
                }

                // The static isTestingUnit flag marks a running test. Outside a test, an open
                // session is closed without restoring the editor camera, and the settling sync
                // runs instead.
                if (_manager == null || !UnitEditorManager.isTestingUnit)
                {
                    if (_possessing)
                    {
                        Exit("test ended", false);
                    }
                    SyncMouseLookWhileSettling();
                    return;
                }

                // The toggle is read only during a test, so presses outside one do not count
                // toward _pressed.
                if (!PossessPressed())
                {
                    return;
                }

                _pressed++;
                if (_possessing)
                {
                    Exit("key pressed again");
                }
                else
                {
                    Enter();
                }
                // The status file is written only after a toggle or an error, not every frame.
                WriteStatus();
            }
            catch (Exception e)
            {
                _failed++;
                _lastAction = "error: " + e.GetType().Name + ": " + e.Message;
                Plugin.LogWarn("[possess] " + e);
                WriteStatus();
            }
        }

        // The feedback, for the diagnostics file.
        private void WriteStatus()
        {
            try
            {
                // Rewrites the whole file each time, in "key: value" lines. Any IO failure is
                // swallowed so that writing the status can never break Update.
                System.IO.File.WriteAllText(Plugin.StatusFile(),
                    "pressed: " + _pressed + "\nentered: " + _entered + "\nfailed: " + _failed
                    + "\nlast action: " + _lastAction + "\n");
            }
            catch { }
        }

        /// <summary>
        /// Unity calls LateUpdate after every Update of the frame, so a toggle read in Update takes
        /// effect in the same frame and the camera pose is written late.
        /// </summary>
        private void LateUpdate()
        {
            if (!_possessing)
            {
                return;
            }

            try
            {
                // The check is repeated here because the test can stop between this component's
                // Update and LateUpdate.
                if (!UnitEditorManager.isTestingUnit)
                {
                    Exit("test ended", false);
                    return;
                }

                Drive();
            }
            catch (Exception e)
            {
                // Any exception while driving releases control and restores the editor camera, so
                // a failing frame does not leave the player stuck.
                Exit("driving failed: " + e.Message);
            }
        }

        // --- Possession ---

        private bool _originalOffsetFound;
        /// <summary>
        /// CameraTarget reads this only once _originalOffsetFound is set. x is side, y is height
        /// and z is distance along the view, where a negative value places the camera behind the
        /// unit.
        /// </summary>
        private Vector3 _originalOffset = new Vector3(0.6f, 0.6f, -1.0f);

        /// <summary>
        /// Order matters here. The unit and camera are checked before anything is changed, so a
        /// failed lookup returns with the editor untouched and only sets _lastAction.
        /// </summary>
        private void Enter()
        {
            if (_manager == null)
            {
                return;
            }

            _camera = _manager.m_Camera;
            _freeCamera = _manager.m_FreeCamera;
            _spinner = _manager.m_CameraSpinner;
            // The unit nearest the screen centre is preferred, which lets the player pick among
            // several units. The editor's own test-unit field is the fallback.
            _unit = UnitNearScreenCenter();
            if (_unit == null)
            {
                _unit = FindTestUnit();
            }
            if (_unit == null)
            {
                _lastAction = "no unit to control";
                Plugin.LogInfo("[possess] " + _lastAction);
                return;
            }
            if (_camera == null)
            {
                _lastAction = "the editor camera is missing";
                Plugin.LogInfo("[possess] " + _lastAction);
                return;
            }
            // Does work only on the first successful Enter. After that the found offset is cached.
            LoadOriginalCameraOffsets();

            _savedParent = _camera.transform.parent;
            _savedPosition = _camera.transform.position;
            _savedRotation = _camera.transform.rotation;
            // Captured before the editor controls are switched off below, so the saved flag holds
            // the editor's state and not the one this session sets.
            _savedFreeCamera = _freeCamera != null && _freeCamera.enabled;

            _api = _unit.GetComponent<UnitAPI>();
            if (_api != null)
            {
                // Paired with SetActive(true, true) in Exit. Between the two calls the unit's own
                // AI is off.
                _api.SetActive(false, true);
            }

            _input = _unit.GetComponentInChildren<GeneralInput>();
            if (_input != null)
            {
                // GeneralInput is given the game's PlayerActions, when there are any, so the
                // unit's own input reading uses the same bindings the HUD labels show.
                _input.hasControl = true;
                PlayerActions actions = PlayerActions.Instance;
                if (actions != null)
                {
                    _input.SetPlayerActions(actions);
                }
            }

            // Clears randomCooldown on each weapon present, before StartHud reads the weapons to
            // pick the HUD's cooldown types.
            _weapons = _unit.GetComponentInChildren<WeaponHandler>();
            if (_weapons != null)
            {
                if (_weapons.leftWeapon != null)
                {
                    _weapons.leftWeapon.randomCooldown = false;
                }
                if (_weapons.rightWeapon != null)
                {
                    _weapons.rightWeapon.randomCooldown = false;
                }
            }

            // Snapshot the editor's camera controls and switch them off for
            // the session; they are restored on release.
            _savedSpinner = _spinner != null && _spinner.enabled;
            // Both editor camera controllers are switched off so that only Drive moves the camera
            // during the session.
            if (_freeCamera != null)
            {
                _freeCamera.enabled = false;
            }
            if (_spinner != null)
            {
                _spinner.enabled = false;
            }
            if (_freeCamera != null && _freeCamera.mouseLook != null)
            {
                try
                {
                    // Keeps the free camera's mouse-look from reacting to the mouse. A failure
                    // here is ignored, so possession still starts.
                    _freeCamera.mouseLook.AlowInput(false);
                }
                catch { }
            }

            // Starting yaw from the camera's current heading avoids a snap. Pitch starts level.
            _yaw = _camera.transform.eulerAngles.y;
            _pitch = 0f;
            _possessing = true;
            _entered++;
            // The game HUD is cloned only when config asks for it. StartHud does nothing when no
            // clone exists, and OnGUI then draws its own HUD.
            if (Plugin.CfgUseGameHud.Value)
            {
                SetupHud();
            }
            StartHud();
            _lastAction = "possessing '" + _unit.name + "'";
            Plugin.LogInfo("[possess] " + _lastAction);
        }

        private void Exit(string reason)
        {
            Exit(reason, true);
        }

        /// <summary>
        /// restoreCamera is true when the player lets go during a test, so the editor's free camera
        /// resumes from the current view. It is false when the test ended and the spinner takes the
        /// camera back.
        /// </summary>
        private void Exit(string reason, bool restoreCamera)
        {
            // Cleared first so LateUpdate stops driving even if a later step throws. Each later
            // step sits in its own try for the same reason.
            _possessing = false;
            try
            {
                if (_api != null)
                {
                    _api.SetActive(true, true);
                }
            }
            catch { }
            try
            {
                if (_input != null)
                {
                    _input.hasControl = false;
                }
            }
            catch { }
            if (restoreCamera)
            {
                try
                {
                    // The free camera is moved to the pose the session left, and the camera is
                    // then parented under the free camera's camParent with a zero local pose. The
                    // view stays where it was and the free camera carries on from there.
                    if (_camera != null && _freeCamera != null)
                    {
                        _freeCamera.transform.position = _camera.transform.position;
                        _freeCamera.transform.rotation = _camera.transform.rotation;
                        Transform parent = _freeCamera.camParent != null ? _freeCamera.camParent : _camera.transform.parent;
                        if (parent != null)
                        {
                            _camera.transform.parent = parent;
                        }
                        _camera.transform.localPosition = Vector3.zero;
                        _camera.transform.localRotation = Quaternion.identity;
                        if (_freeCamera.mouseLook != null)
                        {
                            // Brings mouse-look's stored angles into line with the new pose, so
                            // the first mouse move after release does not jump back to the angles
                            // held before possession.
                            _freeCamera.mouseLook.SetRotationToCurrent();
                        }
                    }
                }
                catch { }
                try
                {
                    if (_freeCamera != null)
                    {
                        // The saved flags are put back, so a spinner that was on before possession
                        // is on again afterwards.
                        _freeCamera.enabled = _savedFreeCamera;
                    }
                    if (_spinner != null)
                    {
                        _spinner.enabled = _savedSpinner;
                    }
                }
                catch { }
            }
            else
            {
                // The test has ended: hand the camera back to the spinner
                // and keep mouse-look synchronised briefly so the editor
                // camera does not jump.
                _lookSyncUntil = Time.unscaledTime + 1.0f;
                try
                {
                    if (_freeCamera != null)
                    {
                        // The free camera stays off in this branch. The spinner owns the camera
                        // again, and the camera is placed at the spinner's origin with no local
                        // rotation.
                        _freeCamera.enabled = false;
                        if (_freeCamera.mouseLook != null)
                        {
                            _freeCamera.mouseLook.SetRotationToCurrent();
                            _freeCamera.mouseLook.AlowInput(false);
                        }
                    }
                    if (_spinner != null)
                    {
                        _spinner.enabled = true;
                        if (_camera != null)
                        {
                            _camera.transform.parent = _spinner.transform;
                            _camera.transform.localRotation = Quaternion.identity;
                        }
                    }
                }
                catch { }
            }
            // Clearing these ends the session's hold on the unit. The HUD and any aim outline go
            // next, so nothing from the session stays on screen or on a unit.
            _unit = null;
            _input = null;
            _api = null;
            _weapons = null;
            StopHud();
            ClearAimHighlight();
            _lastAction = "released control (" + reason + ")";
            Plugin.LogInfo("[possess] " + _lastAction);
        }

        /// <summary>
        /// Runs every Update outside a test for about one second after an end-of-test release. Each
        /// frame it copies the current camera rotation into mouse-look and keeps mouse input off
        /// while the spinner settles.
        /// </summary>
        private void SyncMouseLookWhileSettling()
        {
            if (Time.unscaledTime > _lookSyncUntil)
            {
                return;
            }
            try
            {
                if (_freeCamera != null && _freeCamera.mouseLook != null)
                {
                    _freeCamera.mouseLook.SetRotationToCurrent();
                    _freeCamera.mouseLook.AlowInput(false);
                }
            }
            catch { }
        }

        // --- Driving ---

        private void Drive()
        {
            // Unity null also catches a unit destroyed during the test. Exit is then called with
            // camera restore.
            if (_unit == null || _camera == null)
            {
                Exit("unit or camera disappeared");
                return;
            }

            // Mouse look.
            Vector2 aim = Aim();
            // The config entry may be missing, which gives a default of 2.5.
            float sensitivity = Plugin.CfgLookSensitivity != null
                ? Plugin.CfgLookSensitivity.Value : 2.5f;
            _yaw += aim.x * sensitivity;
            // Example: with sensitivity 2.5, moving the mouse up by 2 gives pitch - 5. A negative
            // x rotation in Unity tilts the view up, and the clamp stops it at ±80 degrees.
            _pitch = Mathf.Clamp(_pitch - aim.y * sensitivity, -80f, 80f);

            // Set rotation and position explicitly.
            Quaternion rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            // Rotation is set before position because CameraTarget uses both the new rotation and
            // the camera's current position.
            _camera.transform.rotation = rotation;
            _camera.transform.position = CameraTarget(rotation);
            // The aim ray is cast from the camera pose just written, so the outline matches this
            // frame's view.
            UpdateAimHighlight();

            if (_input != null)
            {
                // Only yaw reaches the unit, so looking up or down never tilts the body.
                _input.SetRotation(Quaternion.Euler(0f, _yaw, 0f));
            }

            UpdateHud();

            // C toggles first person.
            if (FirstPersonToggled())
            {
                // This takes effect from the next frame, when CameraTarget first reads the new
                // _firstPerson value.
                _firstPerson = !_firstPerson;
                _lastAction = _firstPerson ? "first person view" : "third person view";
            }

            PlayerActions actions = PlayerActions.Instance;
            // With no PlayerActions, no attack or ability input can be read this frame, but the
            // camera and HUD have already been updated.
            if (actions == null)
            {
                return;
            }

            if (_weapons == null)
            {
                UpdateCombatMove(actions); // keep the ability HUD honest
                return;
            }

            // Fire towards where the camera looks, at the weapon's range.
            Vector3 forward = _camera.transform.forward;
            Vector3 origin = _camera.transform.position;
            // 3 is the fallback reach when the pressed hand has no weapon. Example: camera at
            // (0,2,0) looking along +z with a right weapon of maxRange 12 gives the target
            // (0,2,12).
            float reach = 3f;
            // The right hand is handled first. If both keys are pressed in one frame, the left
            // attack uses the left weapon's range when it has one, and otherwise the reach left by
            // the right attack.
            if (actions.m_possessAttack2 != null && actions.m_possessAttack2.WasPressed)
            {
                if (_weapons.rightWeapon != null)
                {
                    reach = _weapons.rightWeapon.maxRange;
                }
                _weapons.Attack(origin + forward * reach, null, forward, WeaponHandler.ForceWeapon.Right);
            }
            if (actions.m_possessAttack1 != null && actions.m_possessAttack1.WasPressed)
            {
                if (_weapons.leftWeapon != null)
                {
                    reach = _weapons.leftWeapon.maxRange;
                }
                _weapons.Attack(origin + forward * reach, null, forward, WeaponHandler.ForceWeapon.Left);
            }

            UpdateCombatMove(actions);
        }

        // Drives the unit's player-controllable ConditionalEvents from the
        // ability key.
        private void UpdateCombatMove(PlayerActions actions)
        {
            // The ability components are fetched again every frame, so abilities added or removed
            // during the test are seen.
            if (_unit == null)
            {
                return;
            }
            // held is true on every frame the key is down, and pressed only on the first such
            // frame.
            bool held = actions.m_possessAttack3 != null && actions.m_possessAttack3.IsPressed;
            bool pressed = actions.m_possessAttack3 != null && actions.m_possessAttack3.WasPressed;
            ConditionalEvent[] abilities;
            try
            {
                abilities = _unit.GetComponentsInChildren<ConditionalEvent>();
            }
            catch
            {
                return;
            }
            if (abilities == null)
            {
                return;
            }
            for (int i = 0; i < abilities.Length; i++)
            {
                ConditionalEvent ability = abilities[i];
                // Only events flagged controllableByPlayer are driven, and every other
                // ConditionalEvent on the unit is left alone.
                if (ability == null || !ability.controllableByPlayer)
                {
                    continue;
                }
                try
                {
                    // On the press frame each ability gets CheckConditionsUpdate(false). While the
                    // key is up it gets CheckConditionsUpdate(true) every frame. During a hold
                    // after the first frame it gets no call at all.
                    if (pressed)
                    {
                        ability.CheckConditionsUpdate(false);
                    }
                    else if (!held)
                    {
                        ability.CheckConditionsUpdate(true);
                    }
                }
                catch { }
            }
            // Logs once per press, whatever number of abilities was driven. The flag resets only
            // when the key is fully released.
            if (pressed && !_combatPressedOnce)
            {
                _combatPressedOnce = true;
                _lastAction = "used the unit's ability";
                Plugin.LogInfo("[possess] " + _lastAction);
            }
            if (!held)
            {
                _combatPressedOnce = false;
            }
        }

        // --- Camera ---

        private Vector3 CameraTarget(Quaternion rotation)
        {
            // Unit parts are read in a try with null defaults, so a unit partly torn down still
            // gives a usable target.
            Transform head = null;
            Rigidbody main = null;
            Transform forwardObject = null;
            float scale = 1f;
            try
            {
                if (_unit.data != null)
                {
                    head = _unit.data.head;
                    main = _unit.data.mainRig;
                    forwardObject = _unit.data.characterForwardObject;
                }
                // Uses the x scale of the root as a uniform size factor for every offset. Values
                // of 0.01 or less fall back to 1 so the camera never collapses into the unit.
                scale = _unit.transform.root.localScale.x;
            }
            catch { }
            if (scale <= 0.01f)
            {
                scale = 1f;
            }

            // With no head, the point 1.5 units above the unit's origin stands in for it.
            Vector3 headPosition = head != null
                ? head.position
                : _unit.transform.position + Vector3.up * 1.5f;

            if (_firstPerson)
            {
                // Eye level, a little forward, so the weapon sits in view.
                Vector3 eyes = headPosition + Vector3.up * (0.22f * scale);
                // A fixed 0.6 blend toward the eye point each frame closes most of the gap while
                // smoothing small jitter. The eye point is 0.22 above the head, and the view-space
                // offset (0.08, 0.02, 0.12) is scaled by unit size.
                return Vector3.Lerp(_camera.transform.position,
                    eyes + rotation * new Vector3(0.08f, 0.02f, 0.12f) * scale, 0.6f);
            }

            Vector3 offset;
            // The game's offset is used when LoadOriginalCameraOffsets found one. Otherwise the
            // three config values are used, each with its own default if the entry is missing.
            if (_originalOffsetFound)
            {
                // The game's third person offset: along the view, up, and
                // to the side of the character's facing.
                offset = scale * (rotation * Vector3.forward * _originalOffset.z
                    + Vector3.up * _originalOffset.y
                    + (forwardObject != null ? forwardObject.right : Vector3.right) * _originalOffset.x);
            }
            else
            {
                float distance = Plugin.CfgCameraDistance != null ? Plugin.CfgCameraDistance.Value : 3f;
                float height = Plugin.CfgCameraHeight != null ? Plugin.CfgCameraHeight.Value : 0.9f;
                float side = Plugin.CfgCameraSide != null ? Plugin.CfgCameraSide.Value : 0.6f;
                offset = scale * (rotation * Vector3.forward * -distance
                    + Vector3.up * height
                    + (forwardObject != null ? forwardObject.right : Vector3.right) * side);
            }

            // The orbit is around the main rig when there is one, and the head otherwise.
            Vector3 desired = (main != null ? main.position : headPosition) + offset;
            // The blend factor is deltaTime clamped to 0.03, then times 20. At 60 fps it is about
            // 0.33 of the gap per frame, and at 33 fps or slower it is capped at 0.6, so low frame
            // rates never overshoot.
            return Vector3.Lerp(_camera.transform.position, desired, Mathf.Clamp(Time.deltaTime, 0f, 0.03f) * 20f);
        }

        private void LoadOriginalCameraOffsets()
        {
            // Once an offset has been found this returns at once. Until then every Enter searches
            // again.
            if (_originalOffsetFound)
            {
                return;
            }

            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so the
                // game's possession camera can be read even when it is not in the editor scene.
                foreach (PossesionCamera camera in Resources.FindObjectsOfTypeAll<PossesionCamera>())
                {
                    if (camera == null)
                    {
                        continue;
                    }

                    Vector3 offset = camera.thirdPersonOffset;
                    // Offsets shorter than 0.1 units are skipped as unset. The first usable one
                    // wins.
                    if (offset.sqrMagnitude < 0.01f)
                    {
                        continue;
                    }

                    _originalOffset = offset;
                    _originalOffsetFound = true;
                    _lastAction = "original camera offset " + offset;
                    Plugin.LogInfo("[possess] using the game's third person offset " + offset);
                    return;
                }
            }
            catch { }

            // Reached when no camera had a usable offset or the search threw.
            Plugin.LogInfo("[possess] possession camera not loaded - using the configured camera offsets");
        }

        /// <summary>
        /// Picks the unit whose focus point is nearest the screen centre in pixels, among those in
        /// front of the camera and inside the screen.
        /// </summary>
        private Unit UnitNearScreenCenter()
        {
            try
            {
                if (_camera == null)
                {
                    return null;
                }

                // Every Unit in the loaded scenes is a candidate, not only the test unit.
                Unit[] units = FindObjectsOfType<Unit>();
                if (units == null || units.Length == 0)
                {
                    return null;
                }

                Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                Unit best = null;
                float bestDistance = float.MaxValue;
                for (int i = 0; i < units.Length; i++)
                {
                    Unit unit = units[i];
                    if (unit == null)
                    {
                        continue;
                    }

                    Vector3 point = _camera.WorldToScreenPoint(FocusPoint(unit));
                    // A z of zero or less means the point is behind the camera. x and y outside
                    // the screen rectangle are off-screen. Both cases are skipped.
                    if (point.z <= 0f || point.x < 0f || point.y < 0f
                        || point.x > Screen.width || point.y > Screen.height)
                    {
                        continue;
                    }

                    // Squared pixel distances are compared, which gives the same order as real
                    // distances. Example: at 1920x1080 the centre is (960,540), so a unit at
                    // (1000,560) scores 40² + 20² = 2000.
                    float distance = (new Vector2(point.x, point.y) - center).sqrMagnitude;
                    // On an exact tie the unit seen first is kept.
                    if (distance >= bestDistance)
                    {
                        continue;
                    }

                    best = unit;
                    bestDistance = distance;
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Screen-picking point for a unit. It tries three sources in turn, each guarded, so one
        /// throwing does not stop the next.
        /// </summary>
        private static Vector3 FocusPoint(Unit unit)
        {
            try
            {
                // The main rig raised by 0.35 is used first.
                if (unit.data != null && unit.data.mainRig != null)
                {
                    return unit.data.mainRig.position + Vector3.up * 0.35f;
                }
            }
            catch { }
            try
            {
                // The next choice is the centre of the bounds that take in all child renderers,
                // starting from the first renderer's bounds.
                Renderer[] renderers = unit.GetComponentsInChildren<Renderer>();
                if (renderers != null && renderers.Length > 0)
                {
                    Bounds bounds = renderers[0].bounds;
                    for (int i = 1; i < renderers.Length; i++)
                    {
                        bounds.Encapsulate(renderers[i].bounds);
                    }
                    return bounds.center;
                }
            }
            catch { }
            // The last resort is one unit above the unit's origin.
            return unit.transform.position + Vector3.up * 1.0f;
        }

        // The game's possession camera toggle, or C.
        private static bool FirstPersonToggled()
        {
            // The game's possession camera action is tried first, and the C key is the fallback
            // when that action is missing or not pressed.
            try
            {
                PlayerActions actions = PlayerActions.Instance;
                if (actions != null && actions.m_possessToggleCamera != null
                    && actions.m_possessToggleCamera.WasPressed)
                {
                    return true;
                }
            }
            catch { }
            return Input.GetKeyDown(KeyCode.C);
        }

        /// <summary>
        /// Returns aim input as a per-frame delta. Pad or mapped aim wins when it has any input,
        /// and Unity's mouse axes are the fallback.
        /// </summary>
        private static Vector2 Aim()
        {
            try
            {
                PlayerActions actions = PlayerActions.Instance;
                if (actions != null && actions.m_aim != null)
                {
                    Vector2 pad = new Vector2(actions.m_aim.X, actions.m_aim.Y);
                    // A squared length at or below 0.0001, below 0.01 in each axis, counts as
                    // idle, so pad noise does not block the mouse.
                    if (pad.sqrMagnitude > 0.0001f)
                    {
                        return pad;
                    }
                }
            }
            catch { }
            try
            {
                // Unity's legacy Input axes can throw when the project uses only the new input
                // system, and zero aim is returned then.
                return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
            }
            catch { }
            return Vector2.zero;
        }

        // --- Test unit discovery ---

        private static Vector3 HeadOf(Unit unit)
        {
            try
            {
                if (unit.data != null && unit.data.head != null)
                {
                    return unit.data.head.position;
                }
            }
            catch { }
            return unit.transform.position + Vector3.up * 1.5f;
        }

        // The unit being tested is kept in the editor manager's private
        // spawnedTestUnit field.
        private Unit FindTestUnit()
        {
            // The field is read as an Array of GameObjects. The first entry holding a Unit in its
            // children, or failing that its parents, is returned.
            if (_manager == null || SpawnedTestUnitField == null)
            {
                return null;
            }
            try
            {
                // Anything that is not an array, or is null, gives no unit.
                Array shells = SpawnedTestUnitField.GetValue(_manager) as Array;
                if (shells == null)
                {
                    return null;
                }
                for (int i = 0; i < shells.Length; i++)
                {
                    GameObject shell = shells.GetValue(i) as GameObject;
                    if (shell == null)
                    {
                        continue;
                    }
                    // Checks children first, then parents, because the stored object may be a
                    // wrapper around the unit or a part inside it.
                    Unit unit = shell.GetComponentInChildren<Unit>();
                    if (unit == null)
                    {
                        unit = shell.GetComponentInParent<Unit>();
                    }
                    if (unit != null)
                    {
                        return unit;
                    }
                }
            }
            catch (Exception e)
            {
                _lastAction = "could not read the test unit: " + e.Message;
                Plugin.LogWarn("[possess] " + _lastAction);
            }
            return null;
        }

        // --- Input ---

        private static bool PossessPressed()
        {
            // The game's possess action is tried first, and F is the fallback, so a rebound key
            // and F both work.
            try
            {
                PlayerActions actions = PlayerActions.Instance;
                if (actions != null && actions.m_possessToggle != null
                    && actions.m_possessToggle.WasPressed)
                {
                    return true;
                }
            }
            catch { }
            return Input.GetKeyDown(KeyCode.F);
        }

        // --- Possession HUD ---
        //
        // The game's possession HUD, CameraAbilityPossessUI, is cloned into
        // the editor for the session. When it cannot be found, a drawn HUD
        // is used instead.

        private CameraAbilityPossessUI _hud;

        private void SetupHud()
        {
            // At most one clone exists at a time. StopHud destroys it and clears _hud, so the next
            // session clones again.
            if (_hud != null)
            {
                return;
            }
            try
            {
                // Pick the project asset, not an instance living in a scene.
                CameraAbilityPossessUI[] all = Resources.FindObjectsOfTypeAll<CameraAbilityPossessUI>();
                CameraAbilityPossessUI prefab = null;
                for (int i = 0; i < all.Length; i++)
                {
                    CameraAbilityPossessUI c = all[i];
                    if (c == null)
                    {
                        continue;
                    }
                    // Objects from a loaded scene have a valid scene, and project assets do not,
                    // which tells the prefab apart from live copies.
                    if (!c.gameObject.scene.IsValid())
                    {
                        prefab = c;
                        break;
                    }
                }

                if (prefab == null)
                {
                    _lastAction = "possession HUD prefab not found - using the drawn HUD";
                    Plugin.LogWarn("[possess] " + _lastAction);
                    return;
                }

                // Clone the whole UI object, not just the component.
                GameObject clone = Instantiate(prefab.gameObject);
                clone.name = "EditorPossessHud";
                // Uses whichever Canvas is found first. With no canvas the clone stays unparented
                // at the root.
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null)
                {
                    // worldPositionStays false keeps the prefab's local layout under the new
                    // parent.
                    clone.transform.SetParent(canvas.transform, false);
                    RectTransform rect = clone.transform as RectTransform;
                    if (rect != null)
                    {
                        // Anchors at 0 and 1 with zero offsets stretch the clone over the whole
                        // canvas.
                        rect.anchorMin = Vector2.zero;
                        rect.anchorMax = Vector2.one;
                        rect.pivot = new Vector2(0.5f, 0.5f);
                        rect.offsetMin = Vector2.zero;
                        rect.offsetMax = Vector2.zero;
                    }
                }
                clone.SetActive(true);
                _hud = clone.GetComponent<CameraAbilityPossessUI>();
                if (_hud == null)
                {
                    // The component may sit on a child, including an inactive one, rather than on
                    // the root.
                    _hud = clone.GetComponentInChildren<CameraAbilityPossessUI>(true);
                }
                Plugin.LogInfo("[possess] cloned the game's possession HUD (" + prefab.name + ")");
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[possess] could not clone the possession HUD: " + e.Message);
                _hud = null;
            }
        }

        private void StartHud()
        {
            // Nothing happens with no clone, for example when SetupHud was skipped or failed. The
            // drawn HUD covers that case.
            if (_hud == null)
            {
                return;
            }
            try
            {
                _hud.SetPlayerActions(PlayerActions.Instance);

                Weapon left = _weapons != null ? _weapons.leftWeapon : null;
                Weapon right = _weapons != null ? _weapons.rightWeapon : null;
                // An internalCooldown under 100 counts as a real cooldown, and 100 or more as
                // random. Example: 0.8 gives cooldown, and the same applies to the left weapon. A
                // missing weapon gives random.
                bool usesCooldown = right != null && right.internalCooldown < 100f;
                bool leftUsesCooldown = left != null && left.internalCooldown < 100f;

                // The third box is a cooldown box only when the unit has at least one
                // player-controllable ConditionalEvent.
                bool hasMove = false;
                try
                {
                    ConditionalEvent[] moves = _unit.GetComponentsInChildren<ConditionalEvent>();
                    for (int i = 0; i < moves.Length; i++)
                    {
                        if (moves[i] != null && moves[i].controllableByPlayer)
                        {
                            hasMove = true;
                            break;
                        }
                    }
                }
                catch { }

                // The right hand's type comes first, then the left, then the ability.
                _hud.StartPossess(
                    usesCooldown ? CameraAbilityPossessUI.WeaponCooldownType.cooldown
                                 : CameraAbilityPossessUI.WeaponCooldownType.random,
                    leftUsesCooldown ? CameraAbilityPossessUI.WeaponCooldownType.cooldown
                                     : CameraAbilityPossessUI.WeaponCooldownType.random,
                    hasMove ? CameraAbilityPossessUI.WeaponCooldownType.cooldown
                            : CameraAbilityPossessUI.WeaponCooldownType.random);

                // UI and Dot are switched on explicitly after StartPossess.
                if (_hud.UI != null)
                {
                    _hud.UI.SetActive(true);
                }
                if (_hud.Dot != null)
                {
                    _hud.Dot.SetActive(true);
                }
            }
            catch (Exception e)
            {
                Plugin.LogWarn("[possess] could not start the HUD: " + e.Message);
            }
        }

        private void UpdateHud()
        {
            if (_hud == null)
            {
                return;
            }
            try
            {
                // Health stays full when maxHealth is zero or less, which avoids dividing by zero.
                // Otherwise the ratio is clamped to 0..1.
                float health = 1f;
                if (_unit != null && _unit.data != null && _unit.data.maxHealth > 0f)
                {
                    health = Mathf.Clamp01(_unit.data.health / _unit.data.maxHealth);
                }
                _hud.UpdateHealth(health);

                Weapon left = _weapons != null ? _weapons.leftWeapon : null;
                Weapon right = _weapons != null ? _weapons.rightWeapon : null;
                float leftCounter = 0f, leftMax = 0f, rightCounter = 0f, rightMax = 0f;
                // Each counter is capped at its cooldown. A missing hand keeps 0/0, and its
                // presence flag below tells the HUD it is empty.
                if (right != null && left == null)
                {
                    // Only a right-hand weapon: only the right box is filled.
                    rightCounter = Mathf.Min(right.internalCounter, right.internalCooldown);
                    rightMax = right.internalCooldown;
                }
                else
                {
                    if (left != null)
                    {
                        leftCounter = Mathf.Min(left.internalCounter, left.internalCooldown);
                        leftMax = left.internalCooldown;
                    }
                    if (right != null)
                    {
                        rightCounter = Mathf.Min(right.internalCounter, right.internalCooldown);
                        rightMax = right.internalCooldown;
                    }
                }

                // Starts at 1/1, which reads as ready, when no Cooldown condition is found.
                float moveCounter = 1f;
                float moveMax = 1f;
                bool hasMove = false;
                ConditionalEvent[] moves = null;
                try
                {
                    moves = _unit.GetComponentsInChildren<ConditionalEvent>();
                }
                catch { }
                if (moves != null)
                {
                    for (int i = 0; i < moves.Length; i++)
                    {
                        ConditionalEvent move = moves[i];
                        if (move == null || !move.controllableByPlayer)
                        {
                            continue;
                        }
                        Array events = move.events;
                        if (events == null)
                        {
                            continue;
                        }
                        for (int j = 0; j < events.Length; j++)
                        {
                            object eventInstance = events.GetValue(j);
                            if (eventInstance == null)
                            {
                                continue;
                            }
                            // The nested event and condition types are reached through their
                            // public fields "conditions", "conditionType", "value" and "counter"
                            // by reflection. A field that is missing makes that item be skipped or
                            // keep its default.
                            FieldInfo conditionsField = eventInstance.GetType().GetField("conditions");
                            Array conditions = conditionsField != null ? conditionsField.GetValue(eventInstance) as Array : null;
                            if (conditions == null)
                            {
                                continue;
                            }
                            for (int k = 0; k < conditions.Length; k++)
                            {
                                object condition = conditions.GetValue(k);
                                if (condition == null)
                                {
                                    continue;
                                }
                                Type type = condition.GetType();
                                FieldInfo typeField = type.GetField("conditionType");
                                FieldInfo valueField = type.GetField("value");
                                FieldInfo counterField = type.GetField("counter");
                                // The condition type is matched by its string form. Across all
                                // controllable events, the last Cooldown condition read supplies
                                // the values.
                                if (typeField == null || typeField.GetValue(condition).ToString() != "Cooldown")
                                {
                                    continue;
                                }
                                if (valueField != null)
                                {
                                    moveMax = Convert.ToSingle(valueField.GetValue(condition));
                                }
                                if (counterField != null)
                                {
                                    moveCounter = Convert.ToSingle(counterField.GetValue(condition));
                                }
                            }
                        }
                        // Any controllable event marks the unit as having a move, even one without
                        // a Cooldown condition.
                        hasMove = true;
                    }
                }

                if (moveMax <= 0f)
                {
                    // No cooldown length: show the box as ready.
                    moveCounter = 1f;
                    moveMax = 1f;
                }

                // Pushed every frame from Drive. Any failure is swallowed so the HUD can never
                // stop driving.
                _hud.UpdateCooldowns(
                    leftCounter, leftMax,
                    rightCounter, rightMax,
                    moveCounter, moveMax,
                    hasMove, left != null, right != null);
            }
            catch
            {
            }
        }

        private void StopHud()
        {
            if (_hud == null)
            {
                return;
            }
            try
            {
                // The dot is hidden and EndPossess called before the clone is destroyed.
                if (_hud.Dot != null)
                {
                    _hud.Dot.SetActive(false);
                }
                _hud.EndPossess();
            }
            catch { }
            try
            {
                if (_hud.gameObject != null)
                {
                    // The clone belongs to this controller alone.
                    Destroy(_hud.gameObject);
                }
            }
            catch { }
            // Cleared even if destroying failed, so the next session clones afresh.
            _hud = null;
        }

        // --- Feedback ---

        private GUIStyle _style;
        private GUIStyle _center;
        private Texture2D _plate;

        private void OnGUI()
        {
            // Same config gate as Update. When it is off, no HUD is drawn even while possessing.
            if (!Plugin.CfgEnabled.Value)
            {
                return;
            }
            try
            {
                EnsureGui();
                // Unity draws lower GUI.depth values on top, so this HUD stays over other OnGUI
                // output.
                GUI.depth = -10000;

                // The drawn HUD appears only while possessing and only when no cloned game HUD
                // exists. A missing ShowHud config entry counts as on.
                if (_possessing && _hud == null)
                {
                    if (Plugin.CfgShowHud == null || Plugin.CfgShowHud.Value)
                    {
                        DrawHud();
                    }
                }
            }
            catch { }
        }

        private Unit _highlighted;

        // Outline on the unit under the crosshair.
        private void UpdateAimHighlight()
        {
            // A failed or empty raycast leaves aimed null, which removes any current outline.
            Unit aimed = null;
            try
            {
                RaycastHit hit;
                // Casts 60 units along the view against every layer (~0), including triggers, and
                // takes the first Unit above the hit collider.
                if (_camera != null && Physics.Raycast(_camera.transform.position,
                    _camera.transform.forward, out hit, 60f, ~0, QueryTriggerInteraction.Collide)
                    && hit.collider != null)
                {
                    aimed = hit.collider.GetComponentInParent<Unit>();
                }
            }
            catch { }

            // The outline is changed only when the aimed unit changes, so units are not
            // re-highlighted every frame.
            if (aimed == _highlighted)
            {
                return;
            }
            try
            {
                if (_highlighted != null)
                {
                    _highlighted.RemoveHighlight();
                }
            }
            catch { }
            try
            {
                if (aimed != null)
                {
                    aimed.SetHighlight(Color.white);
                }
            }
            catch { }
            _highlighted = aimed;
        }

        private void ClearAimHighlight()
        {
            // Called from Exit so no outline stays after release. The reference is cleared even if
            // removal throws.
            try
            {
                if (_highlighted != null)
                {
                    _highlighted.RemoveHighlight();
                }
            }
            catch { }
            _highlighted = null;
        }
   
        // --- Layout shared with the in-game fallback HUD ---

        private void EnsureGui()
        {
            // A 1x1 white texture, built once, that Plate tints to any colour. HideAndDontSave
            // keeps it out of the scene.
            if (_plate == null)
            {
                _plate = new Texture2D(1, 1);
                _plate.SetPixel(0, 0, Color.white);
                _plate.Apply();
                _plate.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_style == null)
            {
                // The styles are built lazily because GUI.skin can only be read inside OnGUI.
                // _center is a bold centred copy whose size and colour callers change per label.
                _style = new GUIStyle(GUI.skin.label);
                _style.fontSize = 13;
                _style.richText = false;
                _style.wordWrap = false;
                _style.normal.textColor = Color.white;
                _center = new GUIStyle(_style);
                _center.alignment = TextAnchor.MiddleCenter;
                _center.fontSize = 16;
                _center.fontStyle = FontStyle.Bold;
            }
        }

        // A filled rounded rect, cheap to draw.
        private void Plate(Rect rect, Color color, float radius)
        {
            // Draws the white pixel stretched and tinted by color. A border width of 0 fills it,
            // and radius rounds the corners, never below zero.
            GUI.DrawTexture(rect, _plate, ScaleMode.StretchToFill, true, 0f, color, 0f, Mathf.Max(0f, radius));
        }

        private void DrawHud()
        {
            // The layout is written in 1080p units and scaled by screen height. Example: 1440 px
            // gives 1.333, and the result is held in 0.5..3.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.5f, 3f);

            // Panel: health bar on top, three cooldown boxes under it.
            float panelWidth = Mathf.Min(Screen.width - 80f * scale, 760f * scale);
            float panelHeight = 118f * scale;
            Rect panel = new Rect(
                (Screen.width - panelWidth) * 0.5f,
                Screen.height - panelHeight - 16f * scale,
                panelWidth,
                panelHeight);
            Plate(panel, new Color(0.08f, 0.09f, 0.12f, 0.55f), 2f * scale);

            // Health.
            float health = 1f;
            try
            {
                if (_unit != null && _unit.data != null && _unit.data.maxHealth > 0f)
                {
                    health = Mathf.Clamp01(_unit.data.health / _unit.data.maxHealth);
                }
            }
            catch { }
            float barY = panel.y + 47f * scale;
            Rect barBack = new Rect(panel.x + 18f * scale, barY, panel.width - 36f * scale, 3f * scale);
            Plate(barBack, new Color(1f, 1f, 1f, 0.14f), 1f * scale);
            // The fill width is the track width times the health ratio. Example: 50 of 200 health
            // fills a quarter of the track.
            Rect barFill = new Rect(barBack.x, barBack.y, barBack.width * health, barBack.height);
            Plate(barFill, new Color(1f, 1f, 1f, 0.95f), 1f * scale);

            // Cooldowns.
            WeaponHandler weapons = _weapons;
            // Falls back to the unit's own WeaponHandler if the session reference is gone.
            if (weapons == null && _unit != null)
            {
                weapons = _unit.GetComponentInChildren<WeaponHandler>();
            }
            Weapon left = weapons != null ? weapons.leftWeapon : null;
            Weapon right = weapons != null ? weapons.rightWeapon : null;
            float leftCounter, leftMax, rightCounter, rightMax, moveCounter, moveMax;
            ReadCooldowns(left, right, out leftCounter, out leftMax, out rightCounter, out rightMax, out moveCounter, out moveMax);

            float boxSize = 58f * scale;
            // Centres the boxes on the health bar's midline. At scale 1, with barY 993, boxes
            // start at 965.5 and run 58 px down.
            float boxY = barY + 1.5f * scale - boxSize * 0.5f;
            float gap = 190f * scale;
            // The side boxes sit 190 scaled units left and right of the panel centre, and the
            // ability box sits at the centre.
            Rect leftBox = new Rect(panel.center.x - gap - boxSize * 0.5f, boxY, boxSize, boxSize);
            Rect rightBox = new Rect(panel.center.x + gap - boxSize * 0.5f, boxY, boxSize, boxSize);
            PlayerActions actions = PlayerActions.Instance;
            // Labels follow the current bindings. The fallbacks show when no action exists or no
            // bind can be read.
            string leftKey = BindOf(actions != null ? actions.m_possessAttack1 : null, "LMB");
            string rightKey = BindOf(actions != null ? actions.m_possessAttack2 : null, "RMB");
            string abilityKey = BindOf(actions != null ? actions.m_possessAttack3 : null, "Space");
            DrawCooldownBox(leftBox, leftCounter, leftMax, left != null, scale, leftKey);
            DrawCooldownBox(rightBox, rightCounter, rightMax, right != null, scale, rightKey);

            bool hasMove = HasControllableAbility();
            // A unit without an ability gets 0/0, drawn faint and empty. An ability without a
            // cooldown length gets 1/1, which reads as ready and shows the key.
            float moveBoxCounter = hasMove ? (moveMax > 0f ? moveCounter : 1f) : 0f;
            float moveBoxMax = hasMove ? (moveMax > 0f ? moveMax : 1f) : 0f;
            float moveSize = 58f * scale;
            Rect moveBox = new Rect(panel.center.x - moveSize * 0.5f, boxY, moveSize, moveSize);
            DrawCooldownBox(moveBox, moveBoxCounter, moveBoxMax, hasMove, scale, abilityKey);

            // The shared centre style is resized here because DrawFittedLabel may have shrunk it.
            _center.fontSize = Mathf.RoundToInt(20f * scale);
            _center.normal.textColor = new Color(1f, 1f, 1f, 0.95f);
            GUI.Label(new Rect(panel.x, panel.y + panelHeight - 34f * scale, panel.width, 28f * scale),
                "Leave [F] - Toggle FPS [C]", _center);

            // Aim dot.
            float dotSize = 4f * scale;
            Vector2 screenCenter = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // The aim dot is a dark disc of radius 4 with a smaller white disc inside, both
            // rounded to circles.
            Plate(new Rect(screenCenter.x - dotSize, screenCenter.y - dotSize, dotSize * 2f, dotSize * 2f),
                new Color(0f, 0f, 0f, 0.5f), dotSize);
            Plate(new Rect(screenCenter.x - dotSize * 0.6f, screenCenter.y - dotSize * 0.6f, dotSize * 1.2f, dotSize * 1.2f),
                new Color(1f, 1f, 1f, 0.95f), dotSize * 0.6f);
        }

        // True while the controlled unit has a ConditionalEvent the player
        // can trigger.
        private bool HasControllableAbility()
        {
            // Any exception counts as no ability.
            try
            {
                if (_unit == null)
                {
                    return false;
                }
                ConditionalEvent[] moves = _unit.GetComponentsInChildren<ConditionalEvent>();
                for (int i = 0; i < moves.Length; i++)
                {
                    if (moves[i] != null && moves[i].controllableByPlayer)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // The key actually bound to an action in the game's bindings, so
        // the on-screen label follows a rebind. Mouse bindings read as
        // LMB / RMB / MMB in the HUD.
        private static string BindOf(PlayerAction action, string fallback)
        {
            if (action == null)
            {
                return fallback;
            }
            try
            {
                // GetCurrentBinds may give a long bind name. Shorten turns it into a short label
                // that fits a box.
                return Shorten(PlayerActions.GetCurrentBinds(action), fallback);
            }
            catch
            {
                return fallback;
            }
        }

        private static string Shorten(string text, string fallback)
        {
            // Maps a bind name to a short label, trying the named cases in order and falling back
            // to its first five letters and digits.
            if (string.IsNullOrEmpty(text))
            {
                return fallback;
            }
            string lower = text.ToLowerInvariant();
            // A bind counts as a mouse bind from mouse, button or btn, or from the non-ASCII
            // tokens tested alongside them.
            bool mouse = lower.Contains("mouse") || lower.Contains("button") || lower.Contains("btn")
                || lower.Contains("鼠标") || lower.Contains("键");

            // Middle is checked before left and right. The non-ASCII token beside each English
            // word is treated as a mouse match on its own.
            if (lower.Contains("middle") || lower.Contains("中"))
            {
                return "MMB";
            }
            if (lower.Contains("left") || lower.Contains("左"))
            {
                return (mouse || lower.Contains("左")) ? "LMB" : "Left";
            }
            if (lower.Contains("right") || lower.Contains("右"))
            {
                return (mouse || lower.Contains("右")) ? "RMB" : "Right";
            }
            if (lower.Contains("space") || lower.Contains("空格"))
            {
                return "Space";
            }
            // Numbered mouse binds with 1 or 0 both map to LMB.
            if (lower.Contains("mouse") && lower.Contains("1"))
            {
                return "LMB";
            }
            if (lower.Contains("mouse") && lower.Contains("0"))
            {
                return "LMB";
            }
            // Example: "Tab" gives "Tab", and "Keypad 7" gives "Keypa", because spaces and symbols
            // are skipped and the label stops at five characters.
            System.Text.StringBuilder letters = new System.Text.StringBuilder(8);
            for (int i = 0; i < text.Length && letters.Length < 5; i++)
            {
                char c = text[i];
                if (char.IsLetterOrDigit(c))
                {
                    letters.Append(c);
                }
            }
            return letters.Length > 0 ? letters.ToString() : fallback;
        }

        // Shrinks the font until the label fits the box's inner width, so a
        // long bind name never paints out through the cooldown images.
        private void DrawFittedLabel(Rect rect, string text, float maxFontSize)
        {
            // The size is never below 8. Example: a 58 px box asks for about 20, then drops one
            // point at a time until the label fits within 50 px or reaches 8.
            _center.fontSize = Mathf.Max(8, Mathf.RoundToInt(maxFontSize));
            float width = _center.CalcSize(new GUIContent(text)).x;
            float available = rect.width - 8f;
            while (width > available && _center.fontSize > 8)
            {
                _center.fontSize--;
                width = _center.CalcSize(new GUIContent(text)).x;
            }
            GUI.Label(rect, text, _center);
        }

        // The filled wedge shows the cooldown counter against its length.
        // The counter is the label while it runs, the key otherwise.
        private int _pieStep = -1;

        private void DrawCooldownBox(Rect rect, float counter, float max, bool has, float s, string label)
        {
            // Draws the backing plate, the progress wedge, the label, then a square border outside
            // the rect.
            Plate(rect, new Color(0.08f, 0.09f, 0.14f, 0.92f), 1f * s);
            // Progress is drawn only for a present slot with a length above 0.01, which keeps
            // counter / max finite.
            bool hasProgress = has && max > 0.01f;
            if (hasProgress)
            {
                float fill = Mathf.Clamp01(counter / max);
                // Fills under half a percent are not drawn, so a fresh cooldown shows no sliver.
                if (fill > 0.005f)
                {
                    GUI.color = new Color(1f, 1f, 1f, 0.9f);
                    GUI.DrawTexture(new Rect(rect.x + 2f * s, rect.y + 2f * s, rect.width - 4f * s, rect.height - 4f * s),
                        PieTexture(fill), ScaleMode.StretchToFill, true);
                    GUI.color = Color.white;
                }
            }
            // Within 0.01 of the full length counts as ready, so float drift does not leave "0" or
            // a stray number showing.
            bool ready = hasProgress && counter >= max - 0.01f;
            if (has && !ready)
            {
                _center.normal.textColor = Color.black;
                // While not ready, the rounded counter replaces the key label at a larger size.
                // Example: 3.6 shows "4".
                DrawFittedLabel(rect, Mathf.RoundToInt(counter).ToString(), rect.height * 0.46f);
            }
            else
            {
                _center.normal.textColor = has ? Color.black : new Color(1f, 1f, 1f, 0.4f);
                DrawFittedLabel(rect, label, rect.height * 0.34f);
            }
            // The border is 2 scaled units thick, drawn as four strips around the box, white for a
            // present slot and faint otherwise.
            float g = 2f * s;
            Color border = has ? Color.white : new Color(1f, 1f, 1f, 0.4f);
            Plate(new Rect(rect.x - g, rect.y - g, rect.width + g * 2f, g), border, 0f);
            Plate(new Rect(rect.x - g, rect.yMax, rect.width + g * 2f, g), border, 0f);
            Plate(new Rect(rect.x - g, rect.y, g, rect.height), border, 0f);
            Plate(new Rect(rect.xMax, rect.y, g, rect.height), border, 0f);
        }

        // A wedge from 12 o'clock covering `fill` inside a round disc.
        // Rebuilt only when the whole percent changes.
        private Texture2D _pie;

        private Texture2D PieTexture(float fill)
        {
            // Fill is quantised to whole percent. Example: 0.246 and 0.254 both give step 25 and
            // reuse the texture.
            int step = Mathf.Clamp(Mathf.RoundToInt(fill * 100f), 0, 100);
            if (_pie == null)
            {
                // A single 64x64 texture is reused by every box, and only the last step built is
                // remembered.
                _pie = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            }
            if (step == _pieStep)
            {
                return _pie;
            }
            _pieStep = step;

            // The wedge's angle in radians. Step 25 gives π/2, a quarter circle.
            float limit = (step / 100f) * Mathf.PI * 2f;
            Color[] pixels = new Color[64 * 64];
            // The disc is centred between the middle pixels, and a radius of 32 reaches the
            // texture edge, so pixels with r > 1 are transparent.
            Vector2 mid = new Vector2(31.5f, 31.5f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = x - mid.x;
                    float dy = y - mid.y;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / 32f;
                    if (r > 1f)
                    {
                        pixels[y * 64 + x] = new Color(1f, 1f, 1f, 0f);
                        continue;
                    }
                    // Atan2(dx, dy) measures the angle from +y, which is up in Unity textures, so
                    // the wedge starts at 12 o'clock and grows clockwise. The result is moved into
                    // 0..2π.
                    float angle = Mathf.Atan2(dx, dy);
                    if (angle < 0f)
                    {
                        angle += Mathf.PI * 2f;
                    }
                    // Pixels inside the wedge are near-opaque white, and the rest of the disc is a
                    // faint track.
                    pixels[y * 64 + x] = angle <= limit
                        ? new Color(1f, 1f, 1f, 0.95f)
                        : new Color(1f, 1f, 1f, 0.06f);
                }
            }
            _pie.SetPixels(pixels);
            _pie.Apply();
            _pie.hideFlags = HideFlags.HideAndDontSave;
            return _pie;
        }

        private void ReadCooldowns(
            Weapon left, Weapon right,
            out float leftCounter, out float leftMax,
            out float rightCounter, out float rightMax,
            out float moveCounter, out float moveMax)
        {
            // Every output starts at zero, so a missing weapon, unit or cooldown reads as 0/0.
            leftCounter = 0f;
            leftMax = 0f;
            rightCounter = 0f;
            rightMax = 0f;
            moveCounter = 0f;
            moveMax = 0f;

            try
            {
                if (left != null)
                {
                    leftMax = left.internalCooldown;
                    // Each weapon's counter is clamped into 0..its cooldown.
                    leftCounter = Mathf.Clamp(left.internalCounter, 0f, leftMax);
                }
                if (right != null)
                {
                    rightMax = right.internalCooldown;
                    rightCounter = Mathf.Clamp(right.internalCounter, 0f, rightMax);
                }
            }
            catch { }

            // The unit's "move" is a player-controllable ConditionalEvent
            // with a Cooldown condition: its counter is the remaining time,
            // its value the cooldown length. The conditions are read by
            // reflection.
            try
            {
                if (_unit != null)
                {
                    ConditionalEvent[] moves = _unit.GetComponentsInChildren<ConditionalEvent>();
                    for (int i = 0; i < moves.Length; i++)
                    {
                        ConditionalEvent move = moves[i];
                        if (move == null || !move.controllableByPlayer)
                        {
                            continue;
                        }
                        Array events = move.events;
                        if (events == null)
                        {
                            continue;
                        }
                        for (int e = 0; e < events.Length; e++)
                        {
                            object eventInstance = events.GetValue(e);
                            if (eventInstance == null)
                            {
                                continue;
                            }
                            FieldInfo conditionsField = eventInstance.GetType().GetField("conditions");
                            Array conditions = conditionsField != null ? conditionsField.GetValue(eventInstance) as Array : null;
                            if (conditions == null)
                            {
                                continue;
                            }
                            for (int c = 0; c < conditions.Length; c++)
                            {
                                object condition = conditions.GetValue(c);
                                if (condition == null)
                                {
                                    continue;
                                }
                                Type type = condition.GetType();
                                FieldInfo typeField = type.GetField("conditionType");
                                if (typeField == null || typeField.GetValue(condition).ToString() != "Cooldown")
                                {
                                    continue;
                                }
                                FieldInfo valueField = type.GetField("value");
                                FieldInfo counterField = type.GetField("counter");
                                if (valueField != null)
                                {
                                    moveMax = Convert.ToSingle(valueField.GetValue(condition));
                                }
                                if (counterField != null)
                                {
                                    moveCounter = Convert.ToSingle(counterField.GetValue(condition));
                                }
                            }
                        }
                        // Stops at the first controllable event that gave a positive cooldown
                        // length. Within that event the last Cooldown condition read wins.
                        if (moveMax > 0f)
                        {
                            break;
                        }
                    }
                }
            }
            catch { }

            // Clamped only when a length was found. Otherwise the zeros stand, and DrawHud turns
            // them into ready or empty.
            if (moveMax > 0f)
            {
                moveCounter = Mathf.Clamp(moveCounter, 0f, moveMax);
            }
        }

        private void DrawBox(Rect rect, float counter, float max, bool has, string label, float s)
        {
            Plate(rect, new Color(0f, 0f, 0f, 0.78f), 2f * s);

            // A bar filled by the counter's share of the cooldown.
            float fill = has && max > 0.01f ? Mathf.Clamp01(counter / max) : 0f;
            if (has && fill > 0f)
            {
                float height = rect.height - 4f * s;
                Rect bar = new Rect(rect.x + 2f * s, rect.yMax - 2f * s - height * fill, rect.width - 4f * s, height * fill);
                Plate(bar, new Color(1f, 1f, 1f, 0.85f), 1f * s);
            }

            // The counter itself is the label while the cooldown runs.
            if (has)
            {
                _center.normal.textColor = Color.black;
                GUI.Label(rect, Mathf.RoundToInt(counter).ToString(), _center);
            }
            else
            {
                _center.normal.textColor = new Color(1f, 1f, 1f, 0.3f);
                GUI.Label(rect, label, _center);
            }

            // Outline - white when this hand has something, faint otherwise.
            float g = 1.5f * s;
            Color border = has ? new Color(1f, 1f, 1f, 0.9f) : new Color(1f, 1f, 1f, 0.3f);
            Plate(new Rect(rect.x - g, rect.y - g, rect.width + g * 2f, g), border, 0f);
            Plate(new Rect(rect.x - g, rect.yMax, rect.width + g * 2f, g), border, 0f);
            Plate(new Rect(rect.x - g, rect.y, g, rect.height), border, 0f);
            Plate(new Rect(rect.xMax, rect.y, g, rect.height), border, 0f);
        }
    }
}
