// Stand-in for Unity's audio (UnityEngine.AudioSource, AudioClip, AudioListener): clips keep
// their samples and length, and a sound that starts is printed instead of heard.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private float[] _data;
        private int _frequency;
        private int samples, channels;
        public float length => _frequency > 0 ? (float)samples / _frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, _frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples * channels + i < _data.Length; i++) _data[offsetSamples * channels + i] = data[i];
            return true;
        }
    }

    public class AudioSource : Component
    {
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;

        /// <summary>
        /// Prints the clip instead of playing it, and ignores volumeScale, mute, volume and
        /// AudioListener.volume, which Unity applies to what is heard.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) =>
            Console.WriteLine(FormattableString.Invariant($"Sound: {clip.name} ({clip.length:0.00} s) from {name}"));
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }
}
