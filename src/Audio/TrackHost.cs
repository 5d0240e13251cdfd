/*
 * Plays a replacement clip on a new GameObject placed at the original source's position. The sound
 * is fully 3D, with volume, distance range and optional echo, low-pass and reverb taken from the
 * config, and the object is scheduled for destruction after the clip's length. The thread-static
 * flag is raised only around the track's own Play call, so code that hooks AudioSource plays can
 * tell, through Starting, this play from a game sound.
 */
using System;
using UnityEngine;
using SoundReplacer.Logging;
using SoundReplacer.Shared;

namespace SoundReplacer.Audio
{
    /// <summary>
    /// Пространственный режим (<c>spatial</c>): подмена звучит из отдельного объекта в точке источника,
    /// в 3D, с эхом, срезом высоких и реверберацией из config.json. Объект удаляется, когда клип отыграл.
    /// </summary>
    public static class TrackHost
    {
        /// <summary>Set while a track starts its own AudioSource, whose play the patches see too.</summary>
        [ThreadStatic]
        private static bool _starting;

        internal static bool Starting
        {
            get { return _starting; }
        }

        public static void Play(Vector3 position, AudioClip clip, ReplacerConfig config, string originalName)
        {
            GameObject track = new GameObject("SoundReplacer: " + originalName);
            track.transform.position = position;
            AudioSource source = track.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.minDistance = (float)config.MinDistance;
            source.maxDistance = (float)config.MaxDistance;
            source.volume = (float)config.TrackVolume;

            if (config.Echo)
            {
                AudioEchoFilter echo = track.AddComponent<AudioEchoFilter>();
                echo.delay = (float)config.EchoDelayMs;
                echo.decayRatio = (float)config.EchoDecayRatio;
                echo.wetMix = (float)config.EchoWetMix;
                echo.dryMix = (float)config.EchoDryMix;
            }
            // A value of zero or below adds no low-pass filter at all.
            if (config.LowPassHz > 0)
                track.AddComponent<AudioLowPassFilter>().cutoffFrequency = (float)config.LowPassHz;
            if (!string.IsNullOrEmpty(config.ReverbPreset))
            {
                AudioReverbPreset preset;
                // TryParse also accepts numeric strings such as "99", which give an undefined enum
                // value; IsDefined rejects those, so "99" logs the warning instead of setting a
                // preset. Matching ignores case, so "cave" gives Cave.
                if (Enum.TryParse(config.ReverbPreset, true, out preset) && Enum.IsDefined(typeof(AudioReverbPreset), preset))
                    track.AddComponent<AudioReverbFilter>().reverbPreset = preset;
                else
                    ModLog.Warn("неизвестный пресет реверберации '" + config.ReverbPreset + "' — звук '" + originalName + "' играет без неё");
            }

            // The finally resets the flag even when Play throws, so later plays on this thread are
            // not taken for the track's own.
            _starting = true;
            try
            {
                source.clip = clip;
                source.Play();
            }
            finally
            {
                _starting = false;
            }
            // The object, with its source and filters, is removed clip.length seconds later; for a
            // 1 s clip, that is once a second of frames has run.
            UnityEngine.Object.Destroy(track, clip.length);
        }
    }
}
