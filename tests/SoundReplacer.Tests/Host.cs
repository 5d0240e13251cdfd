/*
 * Clears config.json, catalog.json and the log from the plugin assembly's folder, optionally
 * writes a config, captures the console and attaches Plugin to a GameObject, whose Awake runs
 * inside AddComponent. Tests then build clips and sources with the static helpers and read Output
 * and Log. Dispose unloads the plugin before restoring the console, so output from OnDestroy is
 * still captured. All tests share one folder and the static Console, which is why the assembly
 * disables parallel test runs.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoundReplacer.Tests
{
    /// <summary>
    /// Does the game's and the loader's part for one test: writes config.json beside
    /// SoundReplacer.dll, loads the plugin on a GameObject and reads what it printed and logged.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

        private readonly StringWriter _console = new StringWriter();
        private readonly TextWriter _previousOut;
        private GameObject _plugin;

        /// <summary>Starts the plugin with <paramref name="configJson"/>; null starts it with no config.json.</summary>
        public Host(string configJson)
        {
            // File.Delete does nothing for an absent file, so a fresh folder works too. Clearing
            // all three files keeps one test's config, catalog or log out of the next.
            foreach (string name in new[] { "config.json", "catalog.json", "SoundReplacer.log" })
                File.Delete(InFolder(name));
            if (configJson != null)
                File.WriteAllText(InFolder("config.json"), configJson);
            _previousOut = Console.Out;
            // The console is redirected before the plugin loads, so lines written during Awake
            // land in Output.
            Console.SetOut(_console);
            _plugin = new GameObject("plugin");
            _plugin.AddComponent<Plugin>();
        }

        public string Output
        {
            get { return _console.ToString(); }
        }

        public string Log
        {
            get
            {
                // FileShare.ReadWrite lets the read succeed while another handle still has the log
                // open for writing.
                using (var stream = new FileStream(InFolder("SoundReplacer.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        public static string InFolder(string name)
        {
            return System.IO.Path.Combine(Folder, name);
        }

        /// <summary>A game clip: a 440 Hz tone of the given peak.</summary>
        public static AudioClip Clip(string name, float seconds = 1f, int channels = 1, float peak = 0.5f, int rate = 8000)
        {
            // The frame count is truncated: 0.5 s at 8000 Hz gives 4000 frames.
            AudioClip clip = AudioClip.Create(name, (int)(seconds * rate), channels, rate, false);
            clip.SetData(Tone(clip.samples, channels, rate, peak), 0);
            return clip;
        }

        public static AudioSource Source(AudioClip clip, Vector3 position = default(Vector3))
        {
            GameObject owner = new GameObject("source " + clip.name);
            owner.transform.position = position;
            AudioSource source = owner.AddComponent<AudioSource>();
            source.clip = clip;
            return source;
        }

        /// <summary>Writes a 16-bit PCM WAV tone beside the plugin and returns its file name.</summary>
        public static string WriteWav(string name, float seconds, int channels, float peak)
        {
            const int rate = 8000;
            float[] tone = Tone((int)(seconds * rate), channels, rate, peak);
            byte[] data = new byte[tone.Length * 2];
            for (int i = 0; i < tone.Length; i++)
                BitConverter.GetBytes((short)(tone[i] * 32767)).CopyTo(data, i * 2);
            File.WriteAllBytes(InFolder(name), Wav(1, channels, rate, 16, data));
            return name;
        }

        /// <summary>A RIFF/WAVE file with a LIST chunk before fmt and data.</summary>
        public static byte[] Wav(int format, int channels, int rate, int bits, byte[] data)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size field is written as 0 rather than the file length.
            writer.Write(0);
            // WAVE and the LIST chunk id are written together. The LIST chunk declares 3 bytes,
            // and 4 zero bytes follow because RIFF pads an odd-sized chunk to an even length.
            writer.Write(Encoding.ASCII.GetBytes("WAVELIST"));
            writer.Write(3);
            writer.Write(new byte[4]);
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            // 16 is the fmt chunk size for plain PCM: format 2, channels 2, rate 4, byte rate 4,
            // block align 2 and bits 2 bytes.
            writer.Write(16);
            writer.Write((short)format);
            writer.Write((short)channels);
            writer.Write(rate);
            // Byte rate and block align: mono 16-bit at 8000 Hz gives 16000 bytes per second and 2
            // bytes per frame.
            writer.Write(rate * channels * bits / 8);
            writer.Write((short)(channels * bits / 8));
            writer.Write((short)bits);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(data.Length);
            writer.Write(data);
            return stream.ToArray();
        }

        private static float[] Tone(int frames, int channels, int rate, float peak)
        {
            float[] samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = peak * (float)Math.Sin(2 * Math.PI * 440 * (i / channels) / rate + Math.PI / 2);
            return samples;
        }

        /// <summary>Unloads the plugin as the game does when it quits.</summary>
        public void Stop()
        {
            // Destroying the GameObject destroys its Plugin component, which runs OnDestroy.
            // Clearing the field makes a second Stop, such as the one in Dispose, do nothing.
            if (_plugin != null)
                UnityEngine.Object.Destroy(_plugin);
            _plugin = null;
        }

        public void Dispose()
        {
            Stop();
            Console.SetOut(_previousOut);
        }
    }
}
