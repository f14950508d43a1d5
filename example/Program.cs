// The host's part, played here because TABS, BepInEx and Unity are not:
// loads the plug-in as BepInEx does, builds a Unit Creator scene on the
// stand-ins in stubs/, and runs one frame per line of standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using InControl;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using Landfall.TABS_Input;
using UnityEngine;

/// <summary>
/// Builds the scene once: a free camera under a UnitEditorManager, two units, a HUD asset and key
/// bindings. Step then drives it frame by frame.
/// </summary>
public class UnitCreator
{
    public readonly UnitEditorManager Manager;
    public readonly Camera Camera;
    /// <summary>
    /// Tested is the only unit put into the manager's spawnedTestUnit array. Second is built the
    /// same way but left out of it.
    /// </summary>
    public readonly Unit Tested;
    public readonly Unit Second;
    public readonly GameObject HudPrefab;

    /// <summary>
    /// AddComponent calls Awake at once, so any Awake the plug-in declares runs here. Main calls
    /// this before the scene is built. The plug-in's BepInPlugin attribute supplies its log name
    /// and config path.
    /// </summary>
    public static void LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<EditorPossess.Plugin>();

    public UnitCreator()
    {
        Manager = new GameObject("UnitEditorManager").AddComponent<UnitEditorManager>();
        Manager.m_CameraSpinner = new GameObject("CameraSpinner").AddComponent<CameraSpinner>();
        // Disabled, so no frame calls its Update, LateUpdate or OnGUI.
        Manager.m_CameraSpinner.enabled = false;
        GameObject rig = new GameObject("FreeCamera");
        // The camera below is a child at local zero, so it starts at (0, 2, -6): two up from the
        // Knight at the origin and six back along z.
        rig.transform.position = new Vector3(0f, 2f, -6f);
        Manager.m_FreeCamera = rig.AddComponent<UnitEditorFreeCamera>();
        Manager.m_FreeCamera.camParent = rig.transform;
        Camera = Child(rig, "Main Camera", Vector3.zero).AddComponent<Camera>();
        Manager.m_FreeCamera.mouseLook = Camera.gameObject.AddComponent<MouseLook>();
        Manager.m_Camera = Camera;
        new GameObject("Canvas").AddComponent<Canvas>();

        Tested = MakeUnit("Knight", Vector3.zero);
        Second = MakeUnit("Viking", new Vector3(3f, 0f, 2f));
        // spawnedTestUnit is private, so it is set through Harmony's AccessTools reflection.
        AccessTools.Field(typeof(UnitEditorManager), "spawnedTestUnit").SetValue(Manager, new[] { Tested.gameObject });

        // Naming RectTransform here makes the constructor attach a RectTransform instead of a
        // plain Transform.
        HudPrefab = new GameObject("CameraAbilityPossessUI", typeof(RectTransform));
        CameraAbilityPossessUI hud = HudPrefab.AddComponent<CameraAbilityPossessUI>();
        hud.UI = Child(HudPrefab, "UI", Vector3.zero);
        hud.Dot = Child(HudPrefab, "Dot", Vector3.zero);
        hud.UI.SetActive(false);
        hud.Dot.SetActive(false);
        // LoadAsset takes the root, and with it every child, out of the scene. FindObjectsOfType
        // and each frame skip it, though Resources.FindObjectsOfTypeAll still finds it. Copies
        // made by Instantiate are back in the scene.
        StandIn.LoadAsset(HudPrefab);

        // F is bound to m_possessToggle and C to m_possessToggleCamera. Left mouse, right mouse
        // and Space go to the three attacks, and m_aim keeps its defaults.
        PlayerActions.Instance = new PlayerActions
        {
            m_possessToggle = new PlayerAction { binding = KeyCode.F },
            m_possessToggleCamera = new PlayerAction { binding = KeyCode.C },
            m_possessAttack1 = new PlayerAction { binding = KeyCode.Mouse0 },
            m_possessAttack2 = new PlayerAction { binding = KeyCode.Mouse1 },
            m_possessAttack3 = new PlayerAction { binding = KeyCode.Space },
            m_aim = new PlayerTwoAxisAction(),
        };
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        // With worldPositionStays false, the local position set next is relative to the parent: a
        // child at (0, 1.6, 0) under a root at (3, 0, 2) sits at (3, 1.6, 2).
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    // A unit with AI, input, a weapon in each hand, an ability with a
    // cooldown, head, main rig and a body to aim at.
    private static Unit MakeUnit(string name, Vector3 position)
    {
        GameObject root = new GameObject(name);
        root.transform.position = position;
        Unit unit = root.AddComponent<Unit>();
        root.AddComponent<UnitAPI>();
        root.AddComponent<GeneralInput>();
        unit.data.head = Child(root, "Head", new Vector3(0f, 1.6f, 0f)).transform;
        unit.data.mainRig = Child(root, "Hip", new Vector3(0f, 1f, 0f)).AddComponent<Rigidbody>();
        unit.data.characterForwardObject = Child(root, "Forward", Vector3.zero).transform;
        unit.data.health = unit.data.maxHealth = 100f;
        // The collider box is centred on the hip, so for the Knight it spans x and z from -0.4 to
        // 0.4 and y from 0 to 2.
        unit.data.mainRig.gameObject.AddComponent<Collider>().size = new Vector3(0.8f, 2f, 0.8f);
        WeaponHandler weapons = root.AddComponent<WeaponHandler>();
        weapons.leftWeapon = Child(root, "Sword", new Vector3(-0.4f, 1f, 0f)).AddComponent<Weapon>();
        weapons.rightWeapon = Child(root, "Spear", new Vector3(0.4f, 1f, 0f)).AddComponent<Weapon>();
        // The spear starts with its counter equal to its cooldown of 2 and a range of 4. The
        // sword's counter is set to whatever cooldown its Weapon starts with.
        weapons.rightWeapon.internalCooldown = weapons.rightWeapon.internalCounter = 2f;
        weapons.rightWeapon.maxRange = 4f;
        weapons.leftWeapon.internalCounter = weapons.leftWeapon.internalCooldown;
        ConditionalEvent ability = Child(root, "Ability", Vector3.zero).AddComponent<ConditionalEvent>();
        ability.controllableByPlayer = true;
        // One event holding one Cooldown condition, with value and counter both 3.
        ability.events = new[] { new ConditionalEventInstance { conditions = new[] {
            new EventCondition { conditionType = ConditionType.Cooldown, value = 3f, counter = 3f } } } };
        return unit;
    }

    // Runs the frames of one input line: the keys held, "mouse DX DY",
    // "test" or "stop", "wait N" for N frames. Returns what the screen shows.
    public string Step(string line)
    {
        var keys = new List<KeyCode>();
        Vector2 mouse = Vector2.zero;
        // Unless the line says wait, it runs one frame.
        int frames = 1;
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            switch (words[i])
            {
                case "test": UnitEditorManager.isTestingUnit = true; break;
                case "stop": UnitEditorManager.isTestingUnit = false; break;
                // wait takes the next word as the frame count. If that word is missing or not a
                // number, this throws, and since Main catches nothing the program ends.
                case "wait": frames = int.Parse(words[++i]); break;
                case "mouse":
                    // The two following words are read with the invariant culture, so "0.5" parses
                    // the same everywhere. They become the mouse motion for every frame of the
                    // line.
                    mouse = new Vector2(float.Parse(words[++i], CultureInfo.InvariantCulture),
                        float.Parse(words[++i], CultureInfo.InvariantCulture));
                    break;
                // Any other word must be a KeyCode name, matched case-sensitively: None, Space, C,
                // F, Mouse0 or Mouse1. Anything else throws.
                default: keys.Add(Enum.Parse<KeyCode>(words[i])); break;
            }
        }
        // The same keys and mouse motion are held in every frame, each 1/60 s long. "F wait 3"
        // holds F for three frames, but GetKeyDown sees it only in the first, and not at all if
        // the line before also held F. An empty line runs one frame with everything released.
        for (int frame = 0; frame < frames; frame++)
        {
            StandIn.RunFrame(1f / 60f, mouse, keys);
        }

        // Only units in the scene count. The first with a highlight set names the outlined one.
        Unit outlined = UnityEngine.Object.FindObjectsOfType<Unit>().FirstOrDefault(u => u.highlight != null);
        // RunFrame clears this list every frame, so these are the labels of the last frame only.
        // Textures carry no text and are left out.
        string labels = string.Join(", ", GUI.Drawn.Where(d => d.text != null).Select(d => d.text));
        // A Vector3 prints with two decimals and yaw is rounded to whole degrees, e.g. "camera
        // (0.00, 2.00, -6.00) yaw 0".
        string screen = string.Format(CultureInfo.InvariantCulture, "screen: camera {0} yaw {1:F0} | outlined: {2} | HUD: {3}",
            Camera.transform.position, Camera.transform.eulerAngles.y, outlined?.name ?? "none", labels.Length > 0 ? labels : "none");
        // The loaded HUD asset is outside the scene, so only its copies are listed. Health prints
        // as a percentage: 0.75 shows as 75%.
        foreach (CameraAbilityPossessUI hud in UnityEngine.Object.FindObjectsOfType<CameraAbilityPossessUI>())
        {
            screen += string.Format(CultureInfo.InvariantCulture, " | game HUD '{0}' health {1:0%}", hud.name, hud.health);
        }
        return screen;
    }
}

public static class Program
{
    public static void Main()
    {
        UnitCreator.LoadPlugin();
        UnitCreator scene = new UnitCreator();
        string line;
        // Reads until end of input, echoing each line before the screen it produced.
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            Console.WriteLine(scene.Step(line));
        }
    }
}
