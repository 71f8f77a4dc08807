/*
 * Tests the Environment settings, which toggle scene objects found by path under
 * _GameMain/_Environment, cap snow particles, set the day length and add a day number to the
 * morning message. Changes take effect at once and stay in force after a restart while the setting
 * is active. The missing-node test captures console output to read the warning.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace GalvoVio.Tests;

public class EnvironmentTests : WorldTest
{
    const string Section = "Environment";

    [Fact]
    public void E1_SkyWindSnowAndDayLength()
    {
        // By default the sky tree and wind pixels are hidden and a day lasts 1800 seconds.
        GameObject tree = GameObject.Find("_GameMain/_Environment/YggdrasilBranch");
        GameObject pixels = GameObject.Find("_GameMain/_Environment/FollowPlayer/GlobalWindParticles/particles_pixel");
        ParticleSystem snow = GameObject.Find("_GameMain/_Environment/FollowPlayer/SnowStorm").GetComponentInChildren<ParticleSystem>();
        Assert.False(tree.activeSelf);
        Assert.False(pixels.activeSelf);
        Assert.Equal(1800L, EnvMan.instance.m_dayLengthSec);

        using (World.Set(Section, "Show Sky Tree", true))
        using (World.Set(Section, "Show Wind Pixels", true))
        using (World.Set(Section, "SnowStorm Particles Max", 300))
        using (World.Set(Section, "Day Length Seconds", 600))
        {
            Assert.True(tree.activeSelf);
            Assert.True(pixels.activeSelf);
            Assert.Equal(300, snow.main.maxParticles);
            Assert.Equal(600L, EnvMan.instance.m_dayLengthSec);

            World.Restart();
            Assert.True(GameObject.Find("_GameMain/_Environment/YggdrasilBranch").activeSelf);
            Assert.Equal(600L, EnvMan.instance.m_dayLengthSec);
        }
        // This restart loads the world once more after the block, so later tests do not start from
        // the state loaded under the changed settings.
        World.Restart();
    }

    [Fact]
    public void MissingNode_LogsWarningAndAppliesNothing()
    {
        GameObject tree = GameObject.Find("_GameMain/_Environment/YggdrasilBranch");
        // Renaming the node makes the path lookup fail. Console.Out is redirected to capture the
        // warning, and the finally block puts back both the writer and the name.
        tree.name = "Moved";
        var log = new StringWriter();
        TextWriter stdout = System.Console.Out;
        System.Console.SetOut(log);
        try
        {
            using (World.Set(Section, "Show Sky Tree", true))
                Assert.False(tree.activeSelf);
        }
        finally
        {
            System.Console.SetOut(stdout);
            tree.name = "YggdrasilBranch";
        }
        Assert.Contains("Unable to set sky tree visibility, node not found", log.ToString());
    }

    [Fact]
    public void E2_DayNumber()
    {
        // Without Show Day Number the morning message has no day text; with it, the message starts
        // with $msg_newday.
        EnvMan.instance.OnMorning();
        Assert.DoesNotContain("$msg_newday", World.LastMessage);
        using (World.Set(Section, "Show Day Number", true))
        {
            EnvMan.instance.OnMorning();
            Assert.StartsWith("$msg_newday", World.LastMessage);
        }
    }
}
