/*
 * The program as the start program runs it: Boot in the Godot stand-in, driven through its window.
 * The engine stand-in is one per process, so these tests run one at a time.
 */
using BelveTo.Core.Tests;
using BelveTo.Start;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelveTo.Tests;

public class StartTests
{
    [Fact]
    public void OpensEachRailPageAndClosesCleanly()
    {
        using var fix = new Fix();
        fix.Publish(1, Fix.App("alpha", "1.0.0", fix.Pack("alpha", "1.0.0")));
        var window = new Driver("--home=" + fix.Root, "--dev") { Out = TextWriter.Null };
        window.Start(new Boot());
        for (int i = 0; i < 100 && !window.Show().Any(line => line.Contains("App alpha")); i++) window.Wait(0.1);
        foreach (var (rail, title) in new[] { ("Library", "Library"), ("Downloads", "Downloads"), ("Settings", "Settings"), ("Home", "Your collection") })
        {
            Assert.True(window.Click(rail), rail);
            window.Settle();
            Assert.Contains(window.Show(), line => line.StartsWith("[Label] " + title));
        }
        window.Run("close");
        window.Wait(2);
        Assert.Equal(0, window.Finish());
    }
}
