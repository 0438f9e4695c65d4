/*
 * Plays the airfield sprint mission through the menu, with the pilot name set by typing, then
 * moves the craft by hand through each ring instead of flying it. Through places the body one
 * metre before and one metre after a ring centre on two short frames, so the ring sees a crossing
 * along +z. A first pass six metres off to the side must count no ring; the eight centred passes
 * must finish the mission with its penalty, splits, medal, record under the typed name, and a
 * return to the menu.
 */
using System.Linq;
using CalroNia;
using UnityEngine;
using Xunit;

namespace CalroNia.Tests
{
    public class MissionTests
    {
        /// <summary>
        /// Ring centres in course order along +z; the first is the gate at (0, 4, 25).
        /// </summary>
        static readonly Vector3[] Rings =
        {
            new Vector3(0, 4, 25), new Vector3(7, 5, 55), new Vector3(-8, 6, 90), new Vector3(4, 4, 125),
            new Vector3(-6, 7, 160), new Vector3(8, 5, 200), new Vector3(-5, 4, 240), new Vector3(0, 4, 280)
        };

        /// <summary>Carries the craft through a point along +z over two physics ticks, offset sideways by miss metres.</summary>
        static void Through(AppHost host, Vector3 ring, float miss)
        {
            Rigidbody body = host.App.Drone.Body;
            foreach (float dz in new[] { -1f, 1f })
            {
                // Positions are set directly, at z - 1 then z + 1, so the crossing happens between
                // the two ticks whatever the flight controls would do.
                body.position = ring + new Vector3(miss, 0, dz);
                body.linearVelocity = new Vector3(0, 0, 4f);
                body.angularVelocity = Vector3.zero;
                // A 6 ms frame keeps each placement to about one physics step.
                host.Frame(0.006f);
            }
        }

        [Fact]
        public void DemoRaceThroughEveryRingIsTimedWithSplitsPenaltyMedalAndRecord()
        {
            using var host = new AppHost();
            host.Click("Миссии");
            host.Click("Имя пилота");
            // Twelve backspaces clear the name already in the field before "Ada" is typed.
            UiHost.Type(new string('\b', 12) + "Ada");
            host.Click("Спринт аэродрома");
            host.Click("Начать миссию");
            // Half a second lets the mission start, which IsActive confirms.
            host.Run(0.5f);
            Assert.True(host.App.Missions.IsActive);

            Through(host, Rings[0], 6f);
            Assert.Equal(0, host.App.Missions.RingsPassed);
            foreach (Vector3 ring in Rings) Through(host, ring, 0f);

            MissionResult result = host.App.Missions.Result;
            Assert.Equal(MissionStatus.Completed, result.Status);
            Assert.Equal(3f, result.PenaltySeconds);
            Assert.Equal(8, host.App.World.GatesPassed);
            Assert.Contains("Кольцо 8", result.SplitSummary);
            Assert.Equal("Золото", result.Medal);
            Assert.True(host.App.MenuOpen);
            Assert.Contains("Повторить миссию", host.Screen);
            var record = host.App.Missions.Records.Single();
            // The record's time must match the result to three decimal places.
            Assert.Equal(result.TotalSeconds, record.TotalSeconds, 3);
            Assert.Equal("Ada", record.Pilot);
            Assert.Empty(EngineLoop.Errors);
        }
    }
}
