/*
 * Plugs and unplugs virtual monitors in a player that is not in batch mode. It checks that a known
 * glasses display turns stereo on and takes the window, and that unplugging it restores the
 * desktop. It also checks that F8 toggles stereo by hand, and how display names are classed as
 * glasses.
 */
using UnityEngine;
using Xunit;

namespace CalroNia.Tests
{
    public class GlassesTests
    {
        [Fact]
        public void PluggedGlassesAreEnteredWithStereoAndLeftOnUnplug()
        {
            // Not batch mode: the glasses display works only with a graphics device.
            using var host = new AppHost(batchMode: false);
            // Four seconds of frames run before any display change.
            host.Run(4f);
            FullScreenMode mode = Screen.fullScreenMode;
            // The new display is 3840 by 1080, and the expected stereo layout is whatever
            // FormatFor gives for that size.
            Screen.PlugMonitor("XREAL Air", 3840, 1080);
            host.Run(2f);
            Assert.True(host.App.View.StereoEnabled);
            Assert.Equal(GlassesDisplay.FormatFor(3840, 1080), host.App.View.StereoLayout);
            Assert.Equal("XREAL Air", Screen.mainWindowDisplayInfo.name);
            // Entering the glasses puts the main window on them in borderless full screen.
            // Unplugging must restore both the desktop monitor and the full-screen mode read
            // before plugging.
            Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
            Screen.UnplugMonitor("XREAL Air");
            host.Run(2f);
            Assert.False(host.App.View.StereoEnabled);
            Assert.Equal("Desktop monitor", Screen.mainWindowDisplayInfo.name);
            Assert.Equal(mode, Screen.fullScreenMode);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void F8TogglesStereoOnTheDesktopMonitorWithTheMenuOpenButNotOverTheLicenceScreen()
        {
            using var host = new AppHost(batchMode: false);
            host.Run(4f);
            Assert.True(host.App.MenuOpen);
            host.Key("f8");
            Assert.True(host.App.View.StereoEnabled);
            Assert.Equal("Desktop monitor", Screen.mainWindowDisplayInfo.name);
            host.Key("f8");
            Assert.False(host.App.View.StereoEnabled);
            // With the licence screen open, F8 no longer changes stereo.
            host.App.OpenActivation();
            host.Key("f8");
            Assert.False(host.App.View.StereoEnabled);
            Assert.Empty(EngineLoop.Errors);
        }

        [Theory]
        [InlineData("XREAL Air", true)]
        [InlineData("xreal air 2 pro", true)]
        [InlineData("VITURE", true)]
        [InlineData("Desktop monitor", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void GlassesAreKnownByNameInAnyCase(string monitor, bool glasses)
        {
            // Matching ignores case and accepts extra words after a known name; empty and null
            // names are not glasses.
            Assert.Equal(glasses, GlassesDisplay.KnownGlasses(monitor));
        }
    }
}
