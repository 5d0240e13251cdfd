// Stand-in for Unity's UnityEngine audio API (AudioClip, AudioSource, the audio filters): the
// engine and its sound device cannot run here. A play writes one console line with what would be
// heard instead of sending it to a device.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;

        private AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Copies interleaved samples from frame <paramref name="offsetSamples"/> on.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > _data.Length)
                return false;
            Array.Copy(_data, start, data, 0, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        /// <summary>Writes interleaved samples from frame <paramref name="offsetSamples"/> on.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > _data.Length)
                return false;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private AudioClip _clip;

        public AudioSource()
        {
            volume = 1f;
            minDistance = 1f;
            maxDistance = 500f;
        }

        public AudioClip clip
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _clip; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _clip = value; }
        }

        public float volume { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play()
        {
            Output("Play", _clip, volume);
        }

        /// <summary>
        /// The delay is ignored here and the line is written at once; in Unity, Play(ulong) starts
        /// the clip after that many samples at 44.1 kHz.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(ulong delay)
        {
            Output("Play(delay)", _clip, volume);
        }

        /// <summary>
        /// The delay is ignored here; Unity's PlayDelayed starts the clip after delay seconds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayDelayed(float delay)
        {
            Output("PlayDelayed", _clip, volume);
        }

        /// <summary>
        /// The time is ignored here; Unity's PlayScheduled starts the clip when the audio DSP clock
        /// reaches it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayScheduled(double time)
        {
            Output("PlayScheduled", _clip, volume);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip)
        {
            Output("PlayOneShot", clip, volume);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Output("PlayOneShot", clip, volume * volumeScale);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
            PlayAtPoint(clip, position, 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            PlayAtPoint(clip, position, volume);
        }

        /// <summary>A temporary object at the position plays the clip in 3D and goes once it ends.</summary>
        private static void PlayAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null)
                return;
            GameObject go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source._clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Output("PlayClipAtPoint", clip, volume);
            Destroy(go, clip.length);
        }

        /// <summary>The sound device's part: one console line with what is heard.</summary>
        private void Output(string call, AudioClip clip, float playVolume)
        {
            if (clip == null)
                return;
            StringBuilder line = new StringBuilder();
            line.AppendFormat(CultureInfo.InvariantCulture,
                "[audio] {0} '{1}' ({2:0.000} s, {3} ch) on '{4}' at {5} volume={6:0.00} spatialBlend={7:0.00} distance={8:0.0}..{9:0.0}",
                call, clip.name, clip.length, clip.channels, gameObject.name, transform.position, playVolume, spatialBlend, minDistance, maxDistance);
            foreach (Component component in gameObject.Components)
            {
                AudioEchoFilter echo = component as AudioEchoFilter;
                if (echo != null)
                    line.AppendFormat(CultureInfo.InvariantCulture, " echo(delay={0:0}, decay={1:0.00}, wet={2:0.00}, dry={3:0.00})", echo.delay, echo.decayRatio, echo.wetMix, echo.dryMix);
                AudioLowPassFilter lowPass = component as AudioLowPassFilter;
                if (lowPass != null)
                    line.AppendFormat(CultureInfo.InvariantCulture, " lowpass({0:0} Hz)", lowPass.cutoffFrequency);
                AudioReverbFilter reverb = component as AudioReverbFilter;
                if (reverb != null)
                    line.Append(" reverb(" + reverb.reverbPreset + ")");
            }
            Console.WriteLine(line.ToString());
        }
    }

    public sealed class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; }
        public float decayRatio { get; set; }
        public float wetMix { get; set; }
        public float dryMix { get; set; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; }
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; }
    }

    public enum AudioReverbPreset
    {
        Off,
        Generic,
        PaddedCell,
        Room,
        Bathroom,
        Livingroom,
        Stoneroom,
        Auditorium,
        Concerthall,
        Cave,
        Arena,
        Hangar,
        CarpetedHallway,
        Hallway,
        StoneCorridor,
        Alley,
        Forest,
        City,
        Mountains,
        Quarry,
        Plain,
        ParkingLot,
        SewerPipe,
        Underwater,
        Drugged,
        Dizzy,
        Psychotic,
        User
    }
}
