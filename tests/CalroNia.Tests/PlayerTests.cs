/*
 * Starts the app through AppHost and drives it the way a user would, with keys, a USB radio added
 * through the input system, and clicks and typing on the licence screen. With graphics the splash
 * has to end and the demo menu open; space must arm only while the menu is closed and the keyboard
 * throttle is down. A radio must be seen on plugging in, give a valid command only after its
 * sticks are learnt and while it keeps reporting, and pause the flight when it is removed. Each
 * test ends by requiring an empty EngineLoop.Errors.
 */
using System.Linq;
using CalroNia;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace CalroNia.Tests
{
    /// <summary>The start as the Player makes it, and what a user then does with keys, a USB radio and the pointer.</summary>
    public class PlayerTests
    {
        [Fact]
        public void WithGraphicsTheLogoPassesBeforeTheMenuOpens()
        {
            // batchMode: false runs the start as it is with graphics, including the logo.
            using var host = new AppHost(batchMode: false);
            host.Run(2.5f);
            // Find returns null once the splash object is gone.
            Assert.Null(GameObject.Find("Quanonex Tech splash"));
            Assert.True(host.App.MenuOpen);
            Assert.False(host.App.HasFullAccess);
            Assert.NotNull(host.App.Drone);
            Assert.True(host.App.Glasses.enabled);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void SpaceArmsOnlyWithTheMenuClosedAndTheThrottleDown()
        {
            using var host = new AppHost();
            host.Run(0.2f);
            // With the menu open, space does not start the craft.
            host.Key("space");
            Assert.False(host.App.Drone.Running);
            host.Key("escape");
            Assert.False(host.App.MenuOpen);
            // A time scale of 1 shows the simulation is not paused once the menu closes.
            Assert.Equal(1f, Time.timeScale);
            host.Hold("w", 0.5f);
            // Holding w for half a second raises the keyboard throttle to about 0.2.
            Assert.InRange(host.App.Radio.KeyboardThrottle, 0.15f, 0.25f);
            host.Key("space");
            Assert.False(host.App.Drone.Running);
            // A one-second hold of s brings the throttle back down, after which space arms.
            host.Hold("s", 1f);
            host.Key("space");
            Assert.True(host.App.Drone.Running);
            host.Key("escape");
            // Escape during flight reopens the menu and pauses the craft rather than stopping it.
            Assert.True(host.App.MenuOpen);
            Assert.True(host.App.Drone.Paused);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void APluggedRadioIsAttachedLearntKeptAliveAndLost()
        {
            using var host = new AppHost();
            RadioInput radio = host.App.Radio;
            var device = new HidRadio();
            InputSystem.AddDevice(device);
            // One frame is enough for RadioInput to take up the new device.
            host.Frame();
            Assert.Contains(device, radio.Devices);
            Assert.True(radio.Connected);
            Assert.Equal(InputKind.UsbRadio, radio.Source);
            // Connected but not yet valid: the command stays invalid until the sticks are learnt.
            Assert.False(radio.Command.valid);
            host.LearnSticks(device);
            device.Set(3, -1f);
            host.Run(1f);
            Assert.True(radio.Command.valid);
            Assert.InRange(radio.ReportHz, 50, 200);
            device.Set(0, 0.6f); host.Frame();
            Assert.True(radio.ChannelValues[0] > 0.3f);
            // Channel 0 feeds roll directly, with no scaling between them.
            Assert.Equal(radio.ChannelValues[0], radio.Command.roll);
            Assert.Equal(0f, radio.Command.throttle);

            // With reports stopped, 0.7 s is enough for the command to time out.
            device.ReportRate = 0; host.Run(0.7f);
            Assert.False(radio.Command.valid);
            // Two frames of reports make the command valid again.
            device.ReportRate = 100; host.Frame(); host.Frame();
            Assert.True(radio.Command.valid);

            // Roll is centred before arming; escape closes the menu and space starts the flight.
            device.Set(0, 0f);
            host.Key("escape");
            host.Key("space");
            Assert.True(host.App.Drone.Running);
            // Removing the radio in flight must pause the craft and clear the device list.
            InputSystem.RemoveDevice(device);
            host.Frame();
            Assert.False(radio.Connected);
            Assert.Empty(radio.Devices);
            Assert.True(host.App.Drone.Paused);
            Assert.Empty(EngineLoop.Errors);
        }

        [Theory]
        [InlineData("••••••", "12-a34567", "123456")]
        [InlineData("name@example.com", "Иван ivan..x@@mail.ru", "ivan.x@mail.ru")]
        [InlineData("AL-", "ab-12 cd", "ab12cd")]
        public void LicenceFieldsFilterWhatIsTyped(string placeholder, string typed, string shown)
        {
            using var host = new AppHost();
            host.App.OpenActivation();
            host.Frame();
            host.Click(placeholder);
            Assert.True(UiHost.Type(typed));
            host.Frame();
            // Splitting into lines makes the filtered text match a whole line, not just part of
            // one.
            Assert.Contains(shown, host.Screen.Split('\n'));
            // Leaving the licence screen has to close it and return to the menu.
            host.Click("Вернуться в демо");
            Assert.False(host.App.ActivationOpen);
            Assert.True(host.App.MenuOpen);
            Assert.Empty(EngineLoop.Errors);
        }
    }
}
