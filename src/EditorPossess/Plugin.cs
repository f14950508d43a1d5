/*
 * Registers a BepInEx plugin for the game's executable whose Awake binds every setting into static
 * config entries and then starts an EditorPossessController on a persistent host object. Config is
 * bound before the controller is attached, so these statics are already set when it is created.
 * The static helpers give other code a diagnostics file path and logging that tolerates being
 * called before Awake has run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Reflection;
using UnityEngine;

namespace EditorPossess
{
    /// <summary>
    /// Lets you pilot the unit you are testing in the Area Editor's Unit Creator.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("TotallyAccurateBattleSimulator.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "obvotor.tabs.editorpossess";
        public const string PluginName = "Editor Possess";
        public const string PluginVersion = "4.6.0";

        /// <summary>
        /// Null until Awake runs, which is why LogInfo and LogWarn check it before logging.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> CfgEnabled;
        internal static ConfigEntry<bool> CfgUseGameHud;
        internal static ConfigEntry<bool> CfgShowHud;
        internal static ConfigEntry<float> CfgLookSensitivity;
        internal static ConfigEntry<float> CfgCameraDistance;
        internal static ConfigEntry<float> CfgCameraHeight;
        internal static ConfigEntry<float> CfgCameraSide;
        internal static ConfigEntry<bool> CfgVerbose;

        private void Awake()
        {
            // Set first so the LogInfo call at the end of Awake has a logger to write to.
            Log = Logger;

            CfgEnabled = Config.Bind("General", "Enabled", true,
                "Allow controlling the unit you are testing in the Unit Creator.");
            CfgShowHud = Config.Bind("General", "ShowHud", true,
                "Draw the possession HUD (health bar, weapon cooldowns, key hints, aim dot).");
            CfgUseGameHud = Config.Bind("General", "UseGameHud", false,
                "Use the game's own possession HUD prefab instead of the drawn one. Off by default because that prefab assumes the battle UI layout and stacks its boxes when reused here.");
            CfgLookSensitivity = Config.Bind("General", "LookSensitivity", 2.5f,
                "Mouse look speed while controlling the test unit.");
            CfgCameraDistance = Config.Bind("General", "CameraDistance", 3.0f,
                "How far the third person camera sits behind the unit (scaled by the unit size).");
            CfgCameraHeight = Config.Bind("General", "CameraHeight", 0.9f,
                "How high the third person camera sits above the unit.");
            CfgCameraSide = Config.Bind("General", "CameraSide", 0.6f,
                "How far the third person camera sits to the side (over the shoulder offset).");
            CfgVerbose = Config.Bind("General", "VerboseLogging", true,
                "Log what happens when the possess key is pressed (useful when reporting a problem).");

            var host = new GameObject("EditorPossess");
            // Keeps the host and its controller alive across scene loads instead of being
            // destroyed with the current scene.
            DontDestroyOnLoad(host);
            host.AddComponent<EditorPossessController>();
            LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>Where the diagnostics file is written (next to the plugin).</summary>
        internal static string StatusFile()
        {
            try
            {
                // Uses the plugin assembly's folder; an empty result falls back to the working
                // directory, and any exception returns the bare file name, which also resolves
                // against the working directory.
                string dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dir)) dir = ".";
                return System.IO.Path.Combine(dir, "EditorPossess_status.txt");
            }
            catch { return "EditorPossess_status.txt"; }
        }

        internal static void LogInfo(string message)
        {
            if (Log == null) return;
            // When VerboseLogging is off, messages are demoted to debug level rather than dropped;
            // before config is bound they log at info.
            if (CfgVerbose != null && !CfgVerbose.Value) Log.LogDebug(message);
            else Log.LogInfo(message);
        }
        internal static void LogWarn(string message) { if (Log != null) Log.LogWarning(message); }
    }
}
