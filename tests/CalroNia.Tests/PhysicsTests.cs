/*
 * Flight on the engine's physics as the app joins it: the craft resting on the ground, climbing
 * and settling back, crashing into the ground, passing a gate, and the chase camera kept out of a
 * building.
 */
using CalroNia;
using UnityEngine;
using Xunit;

namespace CalroNia.Tests
{
    public class PhysicsTests
    {
        /// <summary>Starts a free flight through the app with the command the test sets before every physics step.</summary>
        static Multirotor Fly(AppHost host, PilotCommand[] command)
        {
            host.App.SetMenuOpen(false);
            host.App.ToggleFlight();
            Multirotor drone = host.App.Drone;
            Assert.True(drone.Running, drone.LastEvent);
            drone.BeforeStep += () => drone.Command = command[0];
            return drone;
        }

        static PilotCommand Throttle(float value) => new PilotCommand { valid = true, throttle = value };

        [Fact]
        public void UnarmedCraftSettlesOnTheGroundAndStaysThere()
        {
            using var host = new AppHost();
            Multirotor drone = Fly(host, new[] { Throttle(0f) });
            host.App.EmergencyCut();
            host.Run(1.5f);
            Assert.True(drone.Running);
            Assert.False(drone.Armed);
            Assert.Null(drone.LastImpact);
            Assert.InRange(drone.AltitudeAGL, 0f, 0.005f);
            Assert.InRange(drone.Body.position.y, drone.Clearance - 0.005f, drone.Clearance + 0.005f);
            Assert.True(drone.Body.linearVelocity.magnitude < 0.01f);
            Assert.True((drone.Body.rotation * Vector3.up).y > 0.999f);
        }

        [Fact]
        public void ArmedCraftClimbsAndComesBackToRest()
        {
            using var host = new AppHost();
            var command = new[] { Throttle(0.4f) };
            Multirotor drone = Fly(host, command);
            host.Run(0.5f);
            Assert.True(drone.AltitudeAGL > 0.5f, "climbed to " + drone.AltitudeAGL);
            command[0] = Throttle(0.26f);
            for (int frame = 0; frame < 300 && drone.AltitudeAGL > 0.002f; frame++) host.Frame();
            command[0] = Throttle(0f);
            host.Run(0.5f);
            Assert.True(drone.Running, drone.LastEvent);
            Assert.Null(drone.LastImpact);
            Assert.InRange(drone.AltitudeAGL, 0f, 0.005f);
            Assert.True(drone.Body.linearVelocity.magnitude < 0.01f);
            Assert.True((drone.Body.rotation * Vector3.up).y > 0.999f);
        }

        [Fact]
        public void FastDescentIntoTheGroundEndsTheFlightAsACrash()
        {
            using var host = new AppHost();
            var command = new[] { Throttle(0.6f) };
            Multirotor drone = Fly(host, command);
            string reason = null;
            drone.Impact += text => reason = text;
            float falling = 0f;
            drone.SimulationStep += () => falling = -drone.Body.linearVelocity.y;
            host.Run(0.5f);
            command[0] = Throttle(0f);
            for (int frame = 0; frame < 240 && reason == null; frame++) host.Frame();
            Assert.StartsWith(Loc.T("Столкновение: "), reason);
            Assert.False(drone.Running);
            // The speed met at is the one before the ground stopped the craft.
            Assert.True(falling > 5f);
            Assert.InRange(drone.LastImpact.speedMs, falling - 0.2f, falling + 0.2f);
            Assert.True(drone.LastImpact.hasContact);
            Assert.True(drone.LastImpact.contactNormal.y > 0.9f);
            Assert.True(drone.LastImpact.normalSpeedMs > 3.5f);
            Assert.NotEqual("", drone.LastImpact.colliderName);
        }

        [Fact]
        public void FlyingThroughTheFirstGateCountsIt()
        {
            using var host = new AppHost();
            host.App.ApplyMissionSetup(host.App.Configuration, new EnvironmentConfig { site = SiteKind.Airfield });
            int passed = 0;
            host.App.World.GatePassed += count => passed = count;
            Multirotor drone = Fly(host, new[] { Throttle(0.28f) });
            // Gate 1 stands at (0, 4, 25) facing +z.
            drone.Body.position = new Vector3(0f, 4f, 21f);
            drone.Body.linearVelocity = new Vector3(0f, 0f, 8f);
            host.Run(1f);
            Assert.True(drone.Body.position.z > 26f);
            Assert.True(drone.Running, drone.LastEvent);
            Assert.Equal(1, passed);
            Assert.Equal(1, host.App.World.GatesPassed);
        }

        [Fact]
        public void ChaseCameraStaysOutOfTheBuildingBehindTheDrone()
        {
            using var host = new AppHost();
            host.App.SetMenuOpen(false);
            host.App.View.View = FlightView.Follow;
            // The district block north-east of the start has a wall along z = 12.7, facing -z;
            // the drone faces away from it 0.8 m in front, so the chase point lies inside.
            Multirotor drone = host.App.Drone;
            drone.Body.position = new Vector3(22f, 3f, 11.9f);
            drone.Body.rotation = Quaternion.Euler(0f, 180f, 0f);
            host.Frame();
            Vector3 camera = host.App.View.transform.position;
            Assert.InRange(camera.z, 11.9f, 12.7f);
            Assert.True(camera.y > 3.1f);
        }
    }
}
