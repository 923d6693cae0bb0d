// Stand-in for the game's own classes that the plugin reads: game state, recipes, the player's
// forge and the replicator window. The forge does its crafting work for real; the UI draws nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public static class GameMain
{
    public static bool isRunning, isLoading, isPaused;
    public static Player mainPlayer;
    public static long gameTick;
}

public static class LDB
{
    public static RecipeProtoSet recipes;
}

public sealed class RecipeProtoSet
{
    public RecipeProto[] dataArray;
}

public sealed class RecipeProto
{
    public int ID, TimeSpend;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public bool Handcraft;
}

public sealed class Player
{
    public bool isAlive = true;
    public Mecha mecha;

    public Player()
    {
        mecha = new Mecha();
        mecha.forge = new MechaForge { player = this, mecha = mecha };
    }
}

public sealed class Mecha
{
    public MechaForge forge;
}

public sealed class ForgeTask
{
    public int count, tick, tickSpend, parentTaskIndex = -1;
    public int[] itemIds, itemCounts, served, productIds, productCounts, produced;

    public bool itemEnough
    {
        get
        {
            for (int i = 0; i < itemCounts.Length; i++) if (served[i] < itemCounts[i]) return false;
            return true;
        }
    }
}

public sealed class MechaForge
{
    public Player player;
    public Mecha mecha;
    public List<ForgeTask> tasks = new List<ForgeTask>();

    /// <summary>
    /// Works on the head task: with its inputs served it gains dt's worth of ticks (60 a second), and
    /// once tick reaches tickSpend one cycle completes and its products go to the parent task's
    /// served buffer. A finished task leaves the queue and the parent indices move down with it.
    /// </summary>
    public void GameTick(long time, float dt)
    {
        if (tasks.Count == 0) return;
        ForgeTask task = tasks[0];
        if (!task.itemEnough) return;
        task.tick += (int)(dt * 60f);
        if (task.tick < task.tickSpend) return;
        for (int i = 0; i < task.itemIds.Length; i++) task.served[i] -= task.itemCounts[i];
        if (task.parentTaskIndex >= 0)
        {
            ForgeTask parent = tasks[task.parentTaskIndex];
            for (int i = 0; i < task.productIds.Length; i++)
            {
                int slot = Array.IndexOf(parent.itemIds, task.productIds[i]);
                if (slot >= 0) parent.served[slot] += task.productCounts[i];
            }
        }
        task.tick = 0;
        if (--task.count > 0) return;
        tasks.RemoveAt(0);
        foreach (ForgeTask other in tasks) if (other.parentTaskIndex > 0) other.parentTaskIndex--;
    }
}

public static class UIRealtimeTip
{
    public static void Popup(string tip) => Console.WriteLine($"[Tip] {tip}");
}

public sealed class UIButton : MonoBehaviour
{
    public Button button;
    public TipSettings tips;

    public struct TipSettings
    {
        public string tipTitle, tipText;
        public int width, corner;
        public float delay;
    }
}

public sealed class UIReplicatorWindow : MonoBehaviour
{
    public Text multiValueText;
    private MechaForge mechaForge;

    /// <summary>Lays out the parts the plugin looks for: panel-bg holding btn-box, and the value text.</summary>
    private void Awake()
    {
        Transform panel = new GameObject("panel-bg", typeof(RectTransform)).transform;
        panel.SetParent(transform, false);
        RectTransform box = (RectTransform)new GameObject("btn-box", typeof(RectTransform)).transform;
        box.SetParent(panel, false);
        box.anchorMin = box.anchorMax = new Vector2(0.5f, 1f);
        multiValueText = new GameObject("multi-value-text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        multiValueText.transform.SetParent(panel, false);
        multiValueText.font = new Font();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen() => mechaForge = GameMain.mainPlayer?.mecha.forge;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnFree() => mechaForge = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnDestroy() { }
}
