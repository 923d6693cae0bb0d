/*
 * Drives the plugin end to end through the stub engine. The constructor sets the static game
 * globals and the recipe table and sends console output into a buffer, then adds Plugin to a
 * loader object so that its Awake runs. Dispose destroys that object, which sends OnDestroy so the
 * plugin unloads before the next test. Assertions read Harmony patch owners, recipe flags, the
 * window's child objects and the captured log text. GameMain, LDB, the console and Harmony patches
 * are process-wide, so tests in this assembly run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using QuavaVex.HandCraftedTrinkets;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test loads Plugin as the loader does, in a running game, and unloads it after.</summary>
public sealed class PluginTests : IDisposable
{
    private const string ButtonName = "Hand Crafted Trinkets Complete Queue";
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    private readonly GameObject loader = new GameObject("loader");
    /// <summary>
    /// flagged starts with Handcraft already set, so unloading must leave it set. ineligible has a
    /// TimeSpend of zero, which the rules reject.
    /// </summary>
    private readonly RecipeProto eligible = Recipe(60), ineligible = Recipe(0), flagged = Recipe(60);
    private readonly UIReplicatorWindow window = NewWindow();
    private readonly MechaForge forge;

    public PluginTests()
    {
        // The redirect comes before the plugin loads so that the ready message lands in the
        // buffer.
        Console.SetOut(log);
        GameMain.isRunning = true;
        GameMain.isLoading = GameMain.isPaused = false;
        GameMain.mainPlayer = new Player();
        forge = GameMain.mainPlayer.mecha.forge;
        flagged.Handcraft = true;
        LDB.recipes = new RecipeProtoSet { dataArray = [eligible, ineligible, flagged] };
        // In the stub, AddComponent sends Awake at once, so the plugin is loaded when the
        // constructor returns.
        loader.AddComponent<Plugin>();
    }

    public void Dispose()
    {
        // Destroy sends OnDestroy to the plugin. The console is restored only afterwards, so
        // unload messages are still captured.
        UnityEngine.Object.Destroy(loader);
        Console.SetOut(console);
    }

    /// <summary>
    /// Every recipe has the same ID and one input and one output, each with a count of 1. Only
    /// TimeSpend varies.
    /// </summary>
    internal static RecipeProto Recipe(int timeSpend) =>
        new RecipeProto { ID = 1, TimeSpend = timeSpend, Items = [1], ItemCounts = [1], Results = [2], ResultCounts = [1] };

    /// <summary>
    /// served defaults to 1, so the single input is already supplied. A served of 0 leaves it
    /// missing.
    /// </summary>
    internal static ForgeTask Task(int count, int parent = -1, int served = 1) => new ForgeTask
    {
        count = count, tickSpend = 60, parentTaskIndex = parent,
        itemIds = [1], itemCounts = [1], served = [served], productIds = [1], productCounts = [1], produced = [0],
    };

    private static UIReplicatorWindow NewWindow() => new GameObject("window").AddComponent<UIReplicatorWindow>();

    /// <summary>
    /// Gives null when the button is absent. A missing panel-bg would throw instead.
    /// </summary>
    private static Button ButtonOf(UIReplicatorWindow window) =>
        window.transform.Find("panel-bg").Find(ButtonName)?.gameObject.GetComponent<Button>();

    /// <summary>
    /// GetPatchInfo gives null for a method that was never patched, and the == true comparison
    /// turns that into false.
    /// </summary>
    private static bool Patched(string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(typeof(UIReplicatorWindow), method))?.Owners.Contains(Plugin.Guid) == true;

    private static readonly string[] Hooks = ["_OnOpen", "_OnUpdate", "_OnFree", "_OnDestroy"];

    [Fact]
    public void LoadPatchesTheWindowAndLogsReady()
    {
        Assert.All(Hooks, hook => Assert.True(Patched(hook), hook));
        Assert.Contains("Hand Crafted Trinkets ready.", log.ToString());
    }

    [Fact]
    public void OpeningFlagsEligibleRecipesOnce()
    {
        window._OnOpen();
        // The second open must not flag again, so the message appears on exactly one line.
        window._OnOpen();
        Assert.True(eligible.Handcraft);
        Assert.False(ineligible.Handcraft);
        Assert.Single(log.ToString().Split('\n'), line => line.Contains("Enabled hand crafting for 1 additional recipes."));
    }

    [Fact]
    public void OpeningAddsTheButtonThatUpdateRefreshes()
    {
        // The task is queued before opening, so the new button starts out interactable.
        forge.tasks.Add(Task(1));
        window._OnOpen();
        Button button = ButtonOf(window);
        RectTransform rect = (RectTransform)button.transform, box = (RectTransform)window.transform.Find("panel-bg").Find("btn-box");
        Assert.Equal((box.anchorMin, box.anchorMax), (rect.anchorMin, rect.anchorMax));
        Text label = button.transform.Find("Label").gameObject.GetComponent<Text>();
        Assert.Equal(("Complete Replication Queue", window.multiValueText.font), (label.text, label.font));
        Assert.Equal("Complete Replication Queue", button.gameObject.GetComponent<UIButton>().tips.tipTitle);
        Assert.True(button.interactable);
        // Pausing alone makes the next update disable the button, even though the queue is still
        // non-empty.
        GameMain.isPaused = true;
        window._OnUpdate();
        Assert.False(button.interactable);
    }

    [Fact]
    public void ButtonIgnoresEmptyQueuesAndOtherWindows()
    {
        window._OnOpen();
        Button button = ButtonOf(window);
        // With the queue empty, the button is built disabled.
        Assert.False(button.interactable);
        forge.tasks.Add(Task(1));
        // An update on another window must not refresh this window's button.
        NewWindow()._OnUpdate();
        Assert.False(button.interactable);
        window._OnUpdate();
        Assert.True(button.interactable);
    }

    [Fact]
    public void FailureWhileBuildingIsLoggedAndLeavesNoButton()
    {
        // The label takes its font from multiValueText, so clearing it makes the build fail
        // partway.
        window.multiValueText = null;
        window._OnOpen();
        Assert.Contains("Could not create Complete Queue button", log.ToString());
        Assert.Null(ButtonOf(window));
    }

    [Fact]
    public void ClickCompletesTheQueue()
    {
        // Counts of 2 and 2 give the 4 cycles logged. The second task has nothing served, and the
        // first task points to it through parentTaskIndex 1, yet the whole queue empties.
        forge.tasks.AddRange([Task(2, parent: 1, served: 2), Task(2, served: 0)]);
        window._OnOpen();
        ButtonOf(window).OnPointerClick();
        Assert.Empty(forge.tasks);
        Assert.Contains("Complete Queue: 4 native production cycles completed.", log.ToString());
    }

    [Fact]
    public void ClickThatStopsEarlyWarnsAndKeepsTheWork()
    {
        // A single task with its input missing and no parent.
        forge.tasks.Add(Task(1, served: 0));
        window._OnOpen();
        ButtonOf(window).OnPointerClick();
        Assert.Single(forge.tasks);
        // The log source is the plugin's name. The same text also reaches the console with a [Tip]
        // prefix.
        Assert.Contains("[Warning:Hand Crafted Trinkets] Missing inputs", log.ToString());
        Assert.Contains("[Tip] Missing inputs", log.ToString());
    }

    [Fact]
    public void FreeAndDestroyDropTheButton()
    {
        // Each pass opens the window again, so each close hook removes a freshly built button.
        foreach (Action close in new Action[] { window._OnFree, window._OnDestroy })
        {
            window._OnOpen();
            Button button = ButtonOf(window);
            close();
            Assert.Null(ButtonOf(window));
            // The old button is deactivated, not only detached from the panel.
            Assert.False(button.gameObject.activeSelf);
        }
    }

    [Fact]
    public void UnloadRemovesPatchesRestoresRecipesAndDropsTheButton()
    {
        window._OnOpen();
        // Dispose destroys the loader a second time, so the plugin's OnDestroy runs twice in this
        // test.
        UnityEngine.Object.Destroy(loader);
        Assert.All(Hooks, hook => Assert.False(Patched(hook), hook));
        Assert.False(eligible.Handcraft);
        // Only recipes that the plugin flagged are cleared.
        Assert.True(flagged.Handcraft);
        Assert.Null(ButtonOf(window));
    }
}
