/*
 * Lets the player hand craft more recipes and adds a button to the replicator window that finishes
 * the whole crafting queue in one click. When the replicator window opens, a prefix marks each
 * eligible recipe that is not yet hand craftable, and RecipeAccess remembers those recipes so
 * OnDestroy can turn them back. After the window opens, ReplicatorButton builds the button, and
 * every window update re-checks whether it can be clicked. Freeing or destroying the window
 * removes the button. A click passes the window's forge to Complete, which runs
 * QueueCompleter.Drain and logs or pops up the result.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace QuavaVex.HandCraftedTrinkets;

[BepInPlugin(Guid, "Hand Crafted Trinkets", "0.1.1")]
[BepInIncompatibility("ExampleModder.DSP.plugin.DSPCompleteReplicatorQueue")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "QuavaVex.HandCraftedTrinkets";
    /// <summary>
    /// Static so the static Harmony patch classes can reach the live plugin; each patch does
    /// nothing while it is null.
    /// </summary>
    private static Plugin instance;
    private Harmony harmony;
    /// <summary>
    /// Tracks which recipes this plugin switched on, so Restore undoes only those.
    /// </summary>
    private readonly RecipeAccess recipes = new RecipeAccess();
    private readonly QueueCompleter completion = new QueueCompleter();
    private ReplicatorButton button;

    private void Awake()
    {
        instance = this;
        // The availability test keeps the button disabled while a drain is running and whenever
        // the forge is not the live, unpaused main player's.
        button = new ReplicatorButton(Complete, forge => !completion.Busy && Current(forge));
        harmony = new Harmony(Guid);
        // Applies the nested replicator window patches below.
        harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("Hand Crafted Trinkets ready. Open the normal replicator to hand craft unlocked recipes with their normal ingredients.");
    }

    /// <summary>
    /// Checked before a drain and again before every cycle. A forge counts only if a game is
    /// running, not loading or paused, and the forge belongs to the living main player and has a
    /// mecha.
    /// </summary>
    private static bool Current(MechaForge forge)
    {
        return forge != null && GameMain.isRunning && !GameMain.isLoading && !GameMain.isPaused
            && GameMain.mainPlayer != null && forge.player == GameMain.mainPlayer && forge.player.isAlive && forge.mecha != null;
    }

    /// <summary>
    /// Drain calls this once per cycle, after it has pushed the head task's timer to its full
    /// spend.
    /// </summary>
    private static void Advance(MechaForge forge, long tick) => forge.GameTick(tick, 0f);

    private void Complete(MechaForge forge)
    {
        // Repeats the button's test, because the click may come after the state has changed since
        // the last Refresh.
        if (completion.Busy || !Current(forge)) return;
        // GameMain.gameTick is read once, so every cycle in this drain advances with the same tick
        // value.
        CompletionResult result = completion.Drain(forge, GameMain.gameTick, Advance, Current);
        Logger.LogInfo($"Complete Queue: {result.Cycles} native production cycles completed.");
        // Reason is shown to the player and also logged, while Error is only logged. Both are set
        // together when native crafting throws.
        if (result.Reason != null) { Logger.LogWarning(result.Reason); UIRealtimeTip.Popup(result.Reason); }
        if (result.Error != null) Logger.LogError(result.Error);
    }

    private void EnableRecipes()
    {
        RecipeProtoSet protoSet = LDB.recipes;
        // Before the recipe table exists, nothing is enabled and the next window open tries again.
        if (protoSet == null) return;
        // Enable skips recipes that are already hand craftable, including those enabled on an
        // earlier open, so a repeat open counts only newly eligible ones.
        int enabled = recipes.Enable(protoSet.dataArray);
        if (enabled > 0)
        {
            Logger.LogInfo($"Enabled hand crafting for {enabled} additional recipes. Ingredients, outputs, crafting times and research requirements are unchanged.");
        }
    }

    private void OnDestroy()
    {
        // The order is: remove the patches, set the changed recipes back to not hand craftable,
        // then destroy the button.
        if (harmony != null) harmony.UnpatchSelf();
        recipes.Restore();
        if (button != null) button.Dispose();
        // Clears the static reference only if it still points to this plugin.
        if (instance == this) instance = null;
    }

    [HarmonyPatch(typeof(UIReplicatorWindow), "_OnOpen")]
    private static class OpenReplicator
    {
        /// <summary>
        /// Priority.First runs this ahead of other prefixes on _OnOpen, so the window's own open
        /// code already sees the recipes as hand craftable.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix() { if (instance != null) instance.EnableRecipes(); }

        [HarmonyPostfix]
        private static void Postfix(UIReplicatorWindow __instance)
        {
            if (instance == null) return;
            // If building fails, Dispose clears the button and owner, so later Refresh calls
            // return at once and the window still opens.
            try { instance.button.Open(__instance); }
            catch (Exception exception) { instance.button.Dispose(); instance.Logger.LogError($"Could not create Complete Queue button: {exception}"); }
        }
    }

    [HarmonyPatch(typeof(UIReplicatorWindow), "_OnUpdate")]
    private static class UpdateReplicator
    {
        [HarmonyPostfix]
        private static void Postfix(UIReplicatorWindow __instance) { if (instance != null) instance.button.Refresh(__instance); }
    }

    [HarmonyPatch(typeof(UIReplicatorWindow), "_OnFree")]
    private static class FreeReplicator
    {
        /// <summary>
        /// Removes the button before the window frees its UI.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix() { if (instance != null) instance.button.Dispose(); }
    }

    [HarmonyPatch(typeof(UIReplicatorWindow), "_OnDestroy")]
    private static class DestroyReplicator
    {
        /// <summary>
        /// Removes the button before the window is destroyed.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix() { if (instance != null) instance.button.Dispose(); }
    }
}

/// <summary>
/// Switches on hand crafting for recipes that pass Eligible and records exactly those recipes for
/// Restore.
/// </summary>
internal sealed class RecipeAccess
{
    private readonly HashSet<RecipeProto> changed = new HashSet<RecipeProto>();

    internal static bool Eligible(RecipeProto recipe)
    {
        // Requires a positive ID, a TimeSpend from 1 to 214748 inclusive, and well-formed
        // ingredient and result lists. For example, a TimeSpend of 60 passes, while 0 or 300000
        // fail.
        return recipe != null && recipe.ID > 0 && recipe.TimeSpend > 0 && recipe.TimeSpend <= 214748
            && ValidAmounts(recipe.Items, recipe.ItemCounts) && ValidAmounts(recipe.Results, recipe.ResultCounts);
    }

    private static bool ValidAmounts(int[] ids, int[] counts)
    {
        // An empty list fails just like a null list or a length mismatch, so a recipe with no
        // ingredients or no results is never enabled.
        if (ids == null || counts == null || ids.Length == 0 || ids.Length != counts.Length) return false;
        for (int i = 0; i < ids.Length; i++) if (ids[i] <= 0 || counts[i] <= 0) return false;
        return true;
    }

    internal int Enable(RecipeProto[] recipes)
    {
        int enabled = 0;
        if (recipes == null) return enabled;
        foreach (RecipeProto recipe in recipes)
        {
            // Skipping recipes that are already hand craftable keeps them out of changed, so
            // Restore never clears a flag the game itself set.
            if (recipe == null || recipe.Handcraft || !Eligible(recipe)) continue;
            changed.Add(recipe);
            recipe.Handcraft = true;
            enabled++;
        }
        return enabled;
    }

    internal void Restore()
    {
        // Every recipe this plugin enabled goes back to not hand craftable, and the set is emptied
        // so a second call does nothing.
        foreach (RecipeProto recipe in changed) recipe.Handcraft = false;
        changed.Clear();
    }
}

/// <summary>
/// Owns at most one Complete Queue button, tied to the window it was built in.
/// </summary>
internal sealed class ReplicatorButton : IDisposable
{
    /// <summary>
    /// The window's forge sits in a non-public field that is read by reflection. If the field is
    /// missing, Forge returns null, which keeps the button disabled.
    /// </summary>
    private static readonly FieldInfo ForgeField = AccessTools.Field(typeof(UIReplicatorWindow), "mechaForge");
    private readonly Action<MechaForge> complete;
    private readonly Func<MechaForge, bool> available;
    private UIReplicatorWindow owner;
    private UnityEngine.UI.Button button;

    internal ReplicatorButton(Action<MechaForge> complete, Func<MechaForge, bool> available)
    {
        this.complete = complete;
        this.available = available;
    }

    private static MechaForge Forge(UIReplicatorWindow window)
    {
        return window == null || ForgeField == null ? null : ForgeField.GetValue(window) as MechaForge;
    }

    internal void Open(UIReplicatorWindow window)
    {
        // Rebuilds only for a different window or a missing button; reopening the same window just
        // refreshes the state.
        if (owner != window || button == null)
        {
            Dispose();
            owner = window;
            Transform parent = window.transform.Find("panel-bg");
            // Falls back to the window's root when the background panel is absent.
            if (parent == null) parent = window.transform;
            GameObject holder = new GameObject(
                "Hand Crafted Trinkets Complete Queue",
                typeof(RectTransform),
                typeof(UnityEngine.UI.Image),
                typeof(UnityEngine.UI.Button));
            holder.transform.SetParent(parent, false);
            RectTransform rect = holder.GetComponent<RectTransform>();
            // Copies btn-box's anchors when it exists; otherwise the button anchors to the
            // parent's top-right corner.
            RectTransform reference = parent.Find("btn-box") as RectTransform;
            rect.anchorMin = reference == null ? Vector2.one : reference.anchorMin;
            rect.anchorMax = reference == null ? Vector2.one : reference.anchorMax;
            // With a right-middle pivot, the offset below puts the right edge 28 units left of the
            // anchor and the centre 65 units below it.
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(235f, 30f);
            rect.anchoredPosition = new Vector2(-28f, -65f);
            UnityEngine.UI.Image background = holder.GetComponent<UnityEngine.UI.Image>();
            background.color = Color.white;
            background.raycastTarget = true;
            button = holder.GetComponent<UnityEngine.UI.Button>();
            button.targetGraphic = background;
            ColorBlock colors = button.colors;
            colors.normalColor = new Color(0.05f, 0.09f, 0.12f, 1f);
            colors.highlightedColor = new Color(0.16f, 0.25f, 0.30f, 1f);
            colors.pressedColor = new Color(0.10f, 0.35f, 0.40f, 1f);
            colors.disabledColor = new Color(0.045f, 0.06f, 0.07f, 1f);
            colors.selectedColor = colors.normalColor;
            button.colors = colors;

            GameObject label = new GameObject("Label", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(holder.transform, false);
            Text text = label.GetComponent<Text>();
            text.text = "Complete Replication Queue";
            // Borrows an existing window font so the label matches the game's text.
            text.font = window.multiValueText.font;
            text.fontSize = 16;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            // The label ignores raycasts so that clicks reach the button's image.
            text.raycastTarget = false;
            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = textRect.offsetMax = Vector2.zero;

            UIButton tip = holder.AddComponent<UIButton>();
            tip.button = button;
            tip.tips = new UIButton.TipSettings
            {
                tipTitle = "Complete Replication Queue",
                tipText = "Immediately complete the current queue using its reserved ingredients. Very large queues may briefly pause the game.",
                width = 290,
                delay = 0.35f,
                corner = 3
            };
            // The lambda reads owner when clicked, so it always uses the current window's forge.
            button.onClick.AddListener(() => complete(Forge(owner)));
        }
        Refresh(window);
    }

    internal void Refresh(UIReplicatorWindow window)
    {
        if (button == null || owner != window) return;
        MechaForge forge = Forge(window);
        // Clickable only with a forge, at least one queued task and a passing availability test.
        // An empty queue or a running drain therefore leaves it disabled.
        button.interactable = forge != null && forge.tasks != null && forge.tasks.Count > 0 && available(forge);
    }

    public void Dispose()
    {
        if (button != null)
        {
            button.onClick.RemoveAllListeners();
            // Destroy is deferred to the end of the frame, so the button is hidden first to make
            // it vanish at once.
            button.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(button.gameObject);
        }
        // Cleared even when no button exists, so the next Open rebuilds.
        button = null;
        owner = null;
    }
}
