/*
 * Stand-in for the Unity engine (not the engine's code): audio. Nothing is played to a device;
 * once a frame the mixer pulls the playing sources' buffers through the OnAudioFilterRead filters
 * of their objects, as the audio thread does, and keeps the mixed output that
 * AudioListener.GetOutputData reads.
 */
using System;
using System.Linq;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; AudioSettings.Hook(); }
        public void Stop() => isPlaying = false;
    }

    public class AudioListener : Behaviour
    {
        /// <summary>The latest mixed samples of one output channel, oldest first.</summary>
        public static void GetOutputData(float[] samples, int channel)
        {
            float[] output = AudioSettings.output;
            int frames = output.Length / AudioSettings.Channels;
            for (int i = 0; i < samples.Length; i++)
            {
                int frame = frames - samples.Length + i;
                samples[i] = frame >= 0 ? output[frame * AudioSettings.Channels + channel] : 0f;
            }
        }
    }

    public static class AudioSettings
    {
        internal const int Channels = 2;
        /// <summary>Frames of mixed output kept for GetOutputData.</summary>
        const int Kept = 8192;
        internal static float[] output = new float[0];
        static bool hooked;
        public static int outputSampleRate => 48000;

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            EngineLoop.FrameEnded += Mix;
        }

        /// <summary>Renders the frame's share of samples of every playing source through its filters.</summary>
        static void Mix()
        {
            int frames = Mathf.Clamp(Mathf.RoundToInt(Time.unscaledDeltaTime * outputSampleRate), 0, outputSampleRate);
            var mixed = new float[frames * Channels];
            foreach (AudioSource source in EngineLoop.AllComponents().OfType<AudioSource>().Where(s => s.isPlaying && s.isActiveAndEnabled).ToList())
            {
                var data = new float[frames * Channels];
                foreach (MonoBehaviour filter in source.gameObject.components.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList())
                    EngineLoop.Send(filter, "OnAudioFilterRead", data, Channels);
                for (int i = 0; i < mixed.Length; i++) mixed[i] += data[i] * source.volume;
            }
            output = output.Concat(mixed).Skip(Math.Max(0, output.Length + mixed.Length - Kept * Channels)).ToArray();
        }
    }
}
