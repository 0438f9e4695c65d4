/*
 * Tests that the app starts in demo mode with the menu open, the world, drone and UI built and
 * time paused. They also check that a saved drone configuration loads back to the same JSON and
 * that every preset validates. Each test holds an AppHost in a using declaration, so it is
 * disposed when the test ends.
 */
using System.IO;
using System.Linq;
using CalroNia;
using UnityEngine;
using Xunit;

namespace CalroNia.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsInDemoWithTheMenuOpenAndTheWorldBuilt()
        {
            using var host = new AppHost();
            host.Run(0.5f);
            Assert.False(host.App.HasFullAccess);
            Assert.True(host.App.MenuOpen);
            Assert.Equal(0f, Time.timeScale);
            Assert.NotNull(host.App.World.Terrain);
            Assert.NotNull(host.App.Drone);
            Assert.NotNull(host.App.UI);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ConfigurationRoundTripsThroughTheSavedJson()
        {
            using var host = new AppHost(start: false);
            var config = Presets.Drones()[2];
            string path = Path.Combine(AppPaths.Folder("Configurations"), "round.json");
            AppPaths.SaveConfig(config, path);
            var loaded = AppPaths.LoadConfig(path);
            // Comparing the serialized JSON checks every saved field at once, which a reference
            // comparison of the two objects could not do.
            Assert.Equal(JsonUtility.ToJson(config), JsonUtility.ToJson(loaded));
        }

        [Fact]
        public void EveryPresetValidates()
        {
            // The test passes as long as Validate throws for no preset.
            foreach (var config in Presets.Drones()) config.Validate();
        }
    }
}
