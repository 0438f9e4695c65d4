/*
 * Tests that each district site builds non-empty meshes with no gates and no engine errors. They
 * also check that the licence request copied in demo mode asks for one day without granting full
 * access.
 */
using System.Linq;
using CalroNia;
using UnityEngine;
using Xunit;

namespace CalroNia.Tests
{
    /// <summary>The district builder and the offline licence request, as the mended names reach them.</summary>
    public class WorldAndRequestTests
    {
        /// <summary>
        /// The theory runs once for each listed site.
        /// </summary>
        [Theory]
        [InlineData(SiteKind.Downtown)]
        [InlineData(SiteKind.Village)]
        [InlineData(SiteKind.Harbor)]
        public void DistrictSiteBuildsItsMeshes(SiteKind site)
        {
            using var host = new AppHost();
            host.App.ApplyMissionSetup(Presets.Drones()[0], new EnvironmentConfig { site = site });
            host.Frame();
            Assert.Empty(EngineLoop.Errors);
            // Only filters whose mesh has vertices count, so empty or unassigned meshes cannot
            // satisfy the check.
            var meshes = host.App.World.GetComponentsInChildren<MeshFilter>()
                .Where(f => f.sharedMesh != null && f.sharedMesh.vertexCount > 0).ToList();
            Assert.NotEmpty(meshes);
            Assert.Equal(0, host.App.World.GateCount);
        }

        [Fact]
        public void CopiedRequestAsksForOneDay()
        {
            using var host = new AppHost();
            // The terms texts cannot be had here, so the try stores the acceptance itself.
            PlayerPrefs.SetString("calronia.terms.accepted", (string)typeof(CalroNiaLicense)
                .GetField("TermsVersion", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
            host.App.OpenActivation();
            // One frame runs after opening activation so the window is drawn before its button is
            // clicked.
            host.Frame();
            host.Click("Скопировать запрос");
            // The button puts the request on the system clipboard, so it is read back from there.
            string request = GUIUtility.systemCopyBuffer;
            Assert.Contains("\"days\": 1", request);
            Assert.False(host.App.HasFullAccess);
        }
    }
}
