/*
 * Finishes a forge's crafting queue by driving the game's own crafting one unit at a time. Drain
 * first checks every queued task, refuses to touch the queue if any task is malformed, and records
 * each task's count. It then keeps setting the head task's timer to its full time and advancing
 * the forge once. Each step must lower that task's count by exactly one, and anything else stops
 * with a Reason, leaving the rest queued. Busy blocks re-entry and is reset in a finally block.
 */
using System;
using System.Collections.Generic;

namespace QuavaVex.HandCraftedTrinkets;

/// <summary>
/// Reason stays null only when the queue emptied; Error holds an exception thrown by the advance
/// callback.
/// </summary>
internal sealed class CompletionResult
{
    internal int Cycles;
    internal string Reason;
    internal Exception Error;
}

internal sealed class QueueCompleter
{
    internal bool Busy { get; private set; }

    internal static bool Valid(ForgeTask task)
    {
        if (task == null || task.count <= 0 || task.tickSpend < 0) return false;
        if (!Amounts(task.itemIds, task.itemCounts, task.served, false)) return false;
        // Ingredients may already be partly served, but products must have nothing produced yet.
        return Amounts(task.productIds, task.productCounts, task.produced, true);
    }

    private static bool Amounts(int[] ids, int[] amounts, int[] buffered, bool output)
    {
        if (ids == null || amounts == null || buffered == null || ids.Length != amounts.Length || ids.Length != buffered.Length) return false;
        for (int i = 0; i < ids.Length; i++)
        {
            if (ids[i] <= 0 || amounts[i] <= 0 || buffered[i] < 0 || (output && buffered[i] != 0)) return false;
        }
        return true;
    }

    internal CompletionResult Drain(MechaForge forge, long tick, Action<MechaForge, long> advance, Func<MechaForge, bool> current)
    {
        CompletionResult result = new CompletionResult();
        if (Busy) { result.Reason = "Queue completion is already running."; return result; }
        if (forge == null || forge.tasks == null || advance == null || current == null || !current(forge)) { result.Reason = "Load a game and resume play before completing the queue."; return result; }
        Busy = true;
        try
        {
            Dictionary<ForgeTask, int> original = new Dictionary<ForgeTask, int>();
            for (int i = 0; i < forge.tasks.Count; i++)
            {
                ForgeTask task = forge.tasks[i];
                // A set parent index must point to a later slot. For a task at index 1 in a queue
                // of 5, parent 3 passes, while 1 or 5 fail. The same task object appearing twice
                // also fails.
                if (!Valid(task) || original.ContainsKey(task) || (task.parentTaskIndex >= 0 && (task.parentTaskIndex <= i || task.parentTaskIndex >= forge.tasks.Count)))
                { result.Reason = "Invalid task state; the queue was left unchanged."; return result; }
                original.Add(task, task.count);
            }
            while (forge.tasks.Count > 0)
            {
                if (!current(forge)) { result.Reason = "Game state changed; remaining work was preserved."; break; }
                ForgeTask task = forge.tasks[0];
                int before;
                // Only works on tasks from the snapshot whose count has not grown, so work added
                // during the drain needs another click.
                if (task == null || !original.TryGetValue(task, out before) || task.count > before) { result.Reason = "The queue changed; click Complete Queue again for new work."; break; }
                // The head's parent may not be slot 0, the head itself, and must still be a task
                // from the snapshot. Without enough items, the loop stops.
                if (!Valid(task) || !task.itemEnough || (task.parentTaskIndex >= 0 && (task.parentTaskIndex == 0 || task.parentTaskIndex >= forge.tasks.Count || !original.ContainsKey(forge.tasks[task.parentTaskIndex]))))
                { result.Reason = "Missing inputs or invalid task state; remaining work was preserved."; break; }
                int countBefore = task.count, tickBefore = task.tick;
                // Raises the timer to at least the full spend so one advance should finish a unit.
                // For example, tick 10 with tickSpend 60 becomes 60.
                task.tick = Math.Max(tickBefore, task.tickSpend);
                try { advance(forge, tick); }
                catch (Exception exception)
                { if (task.count == countBefore) task.tick = tickBefore; result.Error = exception; result.Reason = "Native crafting raised an error; completion stopped."; break; }
                if (task.count != countBefore - 1)
                { if (task.count == countBefore) task.tick = tickBefore; result.Reason = "Native crafting made no expected progress; remaining work was preserved."; break; }
                // Keeps the snapshot in step, so the next growth check compares against the
                // reduced count.
                original[task] = task.count;
                result.Cycles++;
                // Stops before Cycles can overflow.
                if (result.Cycles == int.MaxValue) { result.Reason = "Cycle limit reached; remaining work was preserved."; break; }
            }
        }
        finally { Busy = false; }
        return result;
    }
}
