using System;
using System.IO;
using System.Linq;
using System.Text;
using CalroNia;
using UnityEngine;
using Xunit;

namespace CalroNia.Tests
{
    /// <summary>
    /// Licensed jobs: refused in demo mode, and their own work tried from behind the check through
    /// the classes the gated methods run.
    /// </summary>
    public class LicensedWorkTests
    {
        [Fact]
        public void VideoKeyInDemoOpensTheLicenceScreenAndRecordsNothing()
        {
            using var host = new AppHost(batchMode: false);
            host.Run(4f);
            host.App.SetMenuOpen(false);
            host.Key("space");
            host.Key("v");
            Assert.True(host.App.ActivationOpen);
            Assert.False(host.App.Video.Recording);
            Assert.Throws<InvalidOperationException>(() => host.App.Video.StartRecording(Path.Combine(host.Data, "x.avi")));
        }

        [Fact]
        public void RenderedFramesMakeAnMjpegAviOnlyWhenSaved()
        {
            using var host = new AppHost(start: false);
            var camera = new GameObject("Gimbal recording camera").AddComponent<Camera>();
            var buffer = new RenderTexture(64, 36, 24, RenderTextureFormat.ARGB32);
            Assert.True(buffer.Create());
            camera.targetTexture = buffer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.2f, .6f, .9f);
            var image = new Texture2D(64, 36, TextureFormat.RGB24, false);
            string saved = Path.Combine(host.Data, "clip.avi"), dropped = Path.Combine(host.Data, "dropped.avi");
            var avi = new MjpegAvi(saved, 64, 36, 12);
            var discarded = new MjpegAvi(dropped, 64, 36, 12);
            for (int i = 0; i < 3; i++)
            {
                camera.Render();
                RenderTexture.active = buffer;
                image.ReadPixels(new Rect(0, 0, 64, 36), 0, 0, false);
                RenderTexture.active = null;
                byte[] jpeg = image.EncodeToJPG(76);
                avi.WriteFrame(jpeg);
                discarded.WriteFrame(jpeg);
            }
            Assert.True(avi.Close(true));
            Assert.False(discarded.Close(false));
            Assert.False(File.Exists(dropped) || File.Exists(dropped + ".partial"));

            byte[] file = File.ReadAllBytes(saved);
            string text = Encoding.ASCII.GetString(file);
            Assert.StartsWith("RIFF", text);
            Assert.Equal("AVI ", text.Substring(8, 4));
            Assert.Contains("MJPG", text);
            Assert.Contains("idx1", text);
            int frames = 0;
            for (int at = text.IndexOf("00dc", StringComparison.Ordinal); at >= 0; at = text.IndexOf("00dc", at + 4, StringComparison.Ordinal)) frames++;
            Assert.Equal(6, frames);
            var decoded = new Texture2D(2, 2);
            int first = text.IndexOf("movi00dc", StringComparison.Ordinal) + 12;
            Assert.True(decoded.LoadImage(file.Skip(first).ToArray()));
            Assert.Equal(64, decoded.width);
            Assert.InRange(decoded.GetPixel(10, 10).b, .8f, 1f);
        }
    }
}
