/*
 * Tests the two rule classes without loading the plugin. RecipeAccess decides which recipes may be
 * flagged for hand crafting and later clears only its own flags. QueueCompleter drains a forge
 * queue by calling a supplied advance delegate and checking a game-state predicate between steps.
 * It stops with a reason when the queue is invalid, grows, makes no progress or the check fails.
 * Recipes and tasks come from the PluginTests helpers, and the forge comes from a fresh Player.
 */
using System;
using QuavaVex.HandCraftedTrinkets;
using Xunit;

public sealed class RecipeAccessTests
{
    [Fact]
    public void EligibleNeedsTimeInRangeAndValidAmounts()
    {
        // The upper limit on TimeSpend lies between these two values, and zero falls below the
        // range.
        Assert.True(RecipeAccess.Eligible(PluginTests.Recipe(214748)));
        Assert.False(RecipeAccess.Eligible(PluginTests.Recipe(214749)));
        Assert.False(RecipeAccess.Eligible(PluginTests.Recipe(0)));
        foreach (Action<RecipeProto> spoil in new Action<RecipeProto>[]
        {
            r => r.Items = null, r => r.Items = [], r => r.Items = [1, 2], r => r.Items = [0], r => r.ResultCounts = [-1],
        })
        {
            RecipeProto recipe = PluginTests.Recipe(60);
            spoil(recipe);
            Assert.False(RecipeAccess.Eligible(recipe));
        }
    }

    [Fact]
    public void RestoreClearsWhatEnableFlaggedSoItCanFlagAgain()
    {
        RecipeAccess access = new RecipeAccess();
        RecipeProto recipe = PluginTests.Recipe(60);
        // The null entry is skipped, so the count is 1.
        Assert.Equal(1, access.Enable([recipe, null]));
        access.Restore();
        Assert.False(recipe.Handcraft);
        // After Restore, the same instance flags the recipe again and counts it anew.
        Assert.Equal(1, access.Enable([recipe]));
    }
}

public sealed class QueueCompleterTests
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own completer and forge.
    /// </summary>
    private readonly QueueCompleter completer = new QueueCompleter();
    private readonly MechaForge forge = new Player().mecha.forge;

    private static void Tick(MechaForge forge, long time) => forge.GameTick(time, 0f);

    /// <summary>
    /// With no predicate given, the game-state check always passes.
    /// </summary>
    private CompletionResult Drain(Action<MechaForge, long> advance, Func<MechaForge, bool> current = null) =>
        completer.Drain(forge, 0, advance, current ?? (f => true));

    [Fact]
    public void InvalidQueueIsLeftUnchanged()
    {
        ForgeTask task = PluginTests.Task(1), output = PluginTests.Task(1);
        output.produced[0] = 1;
        // The queues are a task whose parent is itself, one task object listed twice, and a task
        // that has already produced output. The advance delegate throws, so passing shows that
        // validation rejects these queues before any tick.
        foreach (ForgeTask[] queue in new[] { new[] { PluginTests.Task(1, parent: 0) }, [task, task], [output] })
        {
            forge.tasks.Clear();
            forge.tasks.AddRange(queue);
            CompletionResult result = Drain((f, t) => throw new InvalidOperationException());
            Assert.Equal("Invalid task state; the queue was left unchanged.", result.Reason);
            Assert.Equal(queue.Length, forge.tasks.Count);
        }
    }

    [Fact]
    public void QueueThatGrewStops()
    {
        forge.tasks.Add(PluginTests.Task(3, served: 3));
        int checks = 0;
        // The player adds to the task between the first and second cycle.
        CompletionResult result = Drain(Tick, f => { if (++checks == 3) f.tasks[0].count += 2; return true; });
        Assert.Equal((1, "The queue changed; click Complete Queue again for new work."), (result.Cycles, result.Reason));
    }

    [Fact]
    public void ChangedGameStateStops()
    {
        forge.tasks.Add(PluginTests.Task(3, served: 3));
        int checks = 0;
        // The check passes twice and then fails. After one cycle the count drops from 3 to 2, and
        // the remaining two are kept.
        CompletionResult result = Drain(Tick, f => ++checks < 3);
        Assert.Equal((1, "Game state changed; remaining work was preserved."), (result.Cycles, result.Reason));
        Assert.Equal(2, forge.tasks[0].count);
    }

    [Fact]
    public void FailedOrIdleTickRestoresTheTick()
    {
        ForgeTask task = PluginTests.Task(1);
        task.tick = 10;
        forge.tasks.Add(task);
        InvalidOperationException error = new InvalidOperationException();
        CompletionResult result = Drain((f, t) => throw error);
        // The exception is returned in the result rather than thrown. In both cases the task's
        // tick goes back to 10.
        Assert.Equal((error, 10), (result.Error, task.tick));
        result = Drain((f, t) => { });
        Assert.Equal(("Native crafting made no expected progress; remaining work was preserved.", 10), (result.Reason, task.tick));
    }

    [Fact]
    public void SecondDrainWhileRunningIsRefused()
    {
        forge.tasks.Add(PluginTests.Task(1));
        CompletionResult inner = null;
        // The nested Drain runs while the outer one is still inside its advance call, so it is
        // refused. Busy is clear once the outer drain returns.
        Drain((f, t) => { inner = Drain(Tick); Tick(f, t); });
        Assert.Equal("Queue completion is already running.", inner.Reason);
        Assert.False(completer.Busy);
    }
}
