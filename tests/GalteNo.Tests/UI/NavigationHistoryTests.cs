/*
 * Checks the back and forward history the shell keeps: retracing steps, dropping forward entries
 * on a new push, replacing the current entry in place, and the capacity limit.
 */
using GalteNo.UI.Services;

namespace GalteNo.Tests.UI;

/// <summary>The shell's back and forward.</summary>
public sealed class NavigationHistoryTests
{
    [Fact]
    public void Back_and_forward_retrace_and_a_new_place_drops_the_forward_ones()
    {
        // A capacity of 60 is far above the three pushes, so nothing is evicted here.
        var history = new NavigationHistory<string>(60);
        history.Push("home");
        history.Push("library");
        history.Push("settings");

        Assert.True(history.TryGoBack(out var back) && back == "library");
        Assert.True(history.TryGoBack(out back) && back == "home");
        // Home is the first entry, so there is nothing further back.
        Assert.False(history.TryGoBack(out _));
        Assert.True(history.TryGoForward(out var forward) && forward == "library");

        // Pushing while a forward entry exists discards that entry.
        history.Push("dashboard");
        Assert.False(history.CanGoForward);
        // ReplaceCurrent swaps the current entry without adding one, so back still reaches library
        // and forward returns the replaced value.
        history.ReplaceCurrent("dashboard/list");
        Assert.True(history.TryGoBack(out back) && back == "library");
        Assert.True(history.TryGoForward(out forward) && forward == "dashboard/list");
    }

    [Fact]
    public void Past_its_capacity_the_oldest_place_goes()
    {
        // With capacity 2, pushing 3 evicts 1. That leaves one step back, to 2, and nothing before
        // it.
        var history = new NavigationHistory<int>(2);
        history.Push(1);
        history.Push(2);
        history.Push(3);

        Assert.True(history.TryGoBack(out var back) && back == 2);
        Assert.False(history.CanGoBack);
    }
}
