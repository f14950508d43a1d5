// Stand-in for the game's own types (Totally Accurate Battle Simulator) and
// its input library (InControl), which are not here: only the members
// EditorPossess calls, in the namespaces it imports, each doing the plain
// thing its name says.
using InControl;
using Landfall.TABS_Input;
using UnityEngine;

namespace Landfall.TABS
{
    public class Unit : MonoBehaviour
    {
        /// <summary>
        /// The health and max health fields start at 0 in this stub, while the tests read health as
        /// a fraction of max health.
        /// </summary>
        public DataHandler data = new DataHandler();
        public Color? highlight;

        public void SetHighlight(Color color) => highlight = color;
        public void RemoveHighlight() => highlight = null;
    }

    public class DataHandler
    {
        public Transform head;
        public Rigidbody mainRig;
        public Transform characterForwardObject;
        public float health;
        public float maxHealth;
    }

    public class GeneralInput : MonoBehaviour
    {
        public bool hasControl;
        public PlayerActions playerActions;

        public void SetPlayerActions(PlayerActions actions) => playerActions = actions;

        // The unit turns to the given facing.
        public void SetRotation(Quaternion rotation) => transform.rotation = rotation;
    }

    public class Weapon : MonoBehaviour
    {
        public bool randomCooldown = true;
        public float internalCooldown = 1f;
        public float internalCounter;
        public float maxRange = 2f;
        public Vector3? lastTarget;

        private void Update() => internalCounter += Time.deltaTime;
    }

    public class WeaponHandler : MonoBehaviour
    {
        public enum ForceWeapon { Left, Right }

        public Weapon leftWeapon;
        public Weapon rightWeapon;

        // Fires the chosen hand's weapon once its counter has reached its
        // cooldown, and restarts the counter.
        public void Attack(Vector3 target, Rigidbody targetRig, Vector3 direction, ForceWeapon forceWeapon)
        {
            Weapon weapon = forceWeapon == ForceWeapon.Left ? leftWeapon : rightWeapon;
            if (weapon != null && weapon.internalCounter >= weapon.internalCooldown)
            {
                weapon.lastTarget = target;
                weapon.internalCounter = 0f;
            }
        }
    }

    public enum ConditionType { Cooldown }

    public class EventCondition
    {
        public ConditionType conditionType;
        public float value;
        public float counter;
    }

    public class ConditionalEventInstance
    {
        public EventCondition[] conditions;
    }

    public class ConditionalEvent : MonoBehaviour
    {
        public bool controllableByPlayer;
        public ConditionalEventInstance[] events;

        private void Update()
        {
            foreach (ConditionalEventInstance e in events)
            {
                foreach (EventCondition condition in e.conditions)
                {
                    condition.counter += Time.deltaTime;
                }
            }
        }

        // Runs each event whose Cooldown is ready and restarts it; an event
        // the player controls waits for the player's call.
        public void CheckConditionsUpdate(bool waitForPlayer)
        {
            if (waitForPlayer && controllableByPlayer)
            {
                return;
            }
            foreach (ConditionalEventInstance e in events)
            {
                if (System.Array.TrueForAll(e.conditions, c => c.counter >= c.value))
                {
                    foreach (EventCondition condition in e.conditions)
                    {
                        condition.counter = 0f;
                    }
                }
            }
        }
    }

    public class PossesionCamera : MonoBehaviour
    {
        public Vector3 thirdPersonOffset;
    }

    // The possession HUD: what it is given is kept for the renderer.
    public class CameraAbilityPossessUI : MonoBehaviour
    {
        public enum WeaponCooldownType { cooldown, random }

        public GameObject UI;
        public GameObject Dot;
        public PlayerActions playerActions;
        public WeaponCooldownType[] cooldownTypes;
        public float health;
        public float[] cooldowns;

        public void SetPlayerActions(PlayerActions actions) => playerActions = actions;

        public void StartPossess(WeaponCooldownType right, WeaponCooldownType left, WeaponCooldownType move) =>
            cooldownTypes = new[] { right, left, move };

        public void UpdateHealth(float value) => health = value;

        public void UpdateCooldowns(float leftCounter, float leftMax, float rightCounter, float rightMax,
            float moveCounter, float moveMax, bool hasMove, bool hasLeft, bool hasRight) =>
            cooldowns = new[] { leftCounter, leftMax, rightCounter, rightMax, moveCounter, moveMax };

        public void EndPossess()
        {
            cooldownTypes = null;
            UI.SetActive(false);
        }
    }
}

namespace Landfall.TABS.AI
{
    public class UnitAPI : MonoBehaviour
    {
        public bool isActive = true;

        public void SetActive(bool active, bool force) => isActive = active;
    }
}

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorManager : MonoBehaviour
    {
        public static bool isTestingUnit;
        public Camera m_Camera;
        public UnitEditorFreeCamera m_FreeCamera;
        public CameraSpinner m_CameraSpinner;
#pragma warning disable CS0169, CS0649 // the editor fills it when it spawns the unit to test
        private GameObject[] spawnedTestUnit;
#pragma warning restore CS0169, CS0649
    }

    public class UnitEditorFreeCamera : MonoBehaviour
    {
        public Transform camParent;
        public MouseLook mouseLook;
    }

    // The free camera's mouse look: the rotation it starts from.
    public class MouseLook : MonoBehaviour
    {
        public bool allowInput = true;
        public Quaternion rotation = Quaternion.identity;

        public void AlowInput(bool allow) => allowInput = allow;
        public void SetRotationToCurrent() => rotation = transform.rotation;
    }

    public class CameraSpinner : MonoBehaviour
    {
    }
}

namespace Landfall.TABS_Input
{
    public class PlayerActions
    {
        public static PlayerActions Instance;

        public PlayerAction m_possessToggle;
        public PlayerAction m_possessToggleCamera;
        public PlayerAction m_possessAttack1;
        public PlayerAction m_possessAttack2;
        public PlayerAction m_possessAttack3;
        public PlayerTwoAxisAction m_aim;

        // The display name of the bound key.
        public static string GetCurrentBinds(PlayerAction action) =>
            action.binding == KeyCode.Mouse0 ? "Left Mouse Button"
            : action.binding == KeyCode.Mouse1 ? "Right Mouse Button"
            : action.binding.ToString();
    }
}

namespace InControl
{
    public class PlayerAction
    {
        public KeyCode binding;

        public bool WasPressed => Input.GetKeyDown(binding);
        public bool IsPressed => Input.GetKey(binding);
    }

    // A pad's stick; no pad is here.
    public class PlayerTwoAxisAction
    {
        /// <summary>
        /// X and Y are plain fields that nothing in this stub writes, so they stay 0 unless set. In
        /// InControl they are read-only values driven by the bound controls.
        /// </summary>
        public float X;
        public float Y;
    }
}
