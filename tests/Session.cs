using System;
using System.IO;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using Xunit;

// The stand-ins hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A new game: the plug-in loaded and the Unit Creator built as the example
// does, with the config file given, and the plug-in's log captured.
public abstract class Session : IDisposable
{
    /// <summary>
    /// The plug-in reads this file on load, so each test writes its own before loading.
    /// </summary>
    private static readonly string ConfigFile = Path.Combine("BepInEx", "config", "obvotor.tabs.editorpossess.cfg");
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();

    protected string Log => _log.ToString();

    protected UnitCreator Start(string config = "")
    {
        foreach (GameObject o in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            UnityEngine.Object.Destroy(o);
        }
        UnitEditorManager.isTestingUnit = false;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        File.WriteAllText(ConfigFile, "[General]\n" + config);
        // The plug-in's log is read from the console output.
        Console.SetOut(_log);
        UnitCreator.LoadPlugin();
        return new UnitCreator();
    }

    protected static UnitCreator Possessing(UnitCreator scene)
    {
        // Control is only possible during a test, so the test starts before the key is pressed.
        scene.Step("test");
        scene.Step("F");
        return scene;
    }

    protected static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + ", got " + actual);

    public void Dispose()
    {
        Console.SetOut(_console);
        File.Delete(ConfigFile);
    }
}
