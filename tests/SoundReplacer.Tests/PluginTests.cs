/*
 * Runs the plugin end to end against the test Host: each test writes sound files, passes
 * config.json text to a Host that starts the plugin, then drives AudioSource calls and checks the
 * Host's audio output and the plugin log. Clips and sources made before the Host show that objects
 * existing before the plugin loads are handled as well. Disposing the Host, or calling Stop, ends
 * the plugin, after which the game's calls are no longer changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SoundReplacer.Shared;
using UnityEngine;
using Xunit;

namespace SoundReplacer.Tests
{
    /// <summary>The plugin's jobs, run as the game runs them: config.json, sound files, plays.</summary>
    public class PluginTests
    {
        /// <summary>
        /// Left without its closing brace so each test can append options and close it.
        /// </summary>
        private const string ShotConfig = "{ \"sounds\": { \"shot\": \"shot.wav\" }, \"fadeOutSeconds\": 0.1 ";

        /// <summary>
        /// Counts literal, non-overlapping occurrences; escaping stops brackets and quotes in the
        /// text from acting as regex syntax.
        /// </summary>
        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        /// <summary>
        /// Reads every interleaved sample and returns the largest absolute value, used to check
        /// that the volume was matched.
        /// </summary>
        private static float Peak(AudioClip clip)
        {
            float[] data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);
            return data.Max(Math.Abs);
        }

        [Fact]
        public void Start_WritesMissingDefaultsAndLeavesAnInvalidConfig()
        {
            // With no config given, the plugin writes the default config.json and logs its
            // Describe line and the patch count.
            using (var host = new Host(null))
            {
                Assert.Equal(new ReplacerConfig().ToJson(), File.ReadAllText(Host.InFolder("config.json")));
                Assert.Contains("настройки: " + new ReplacerConfig().Describe(), host.Log);
                Assert.Contains("установлено патчей 9, недоступно 0", host.Log);
            }
            // Position 15 is the "}" where an array element was expected; the broken file is left
            // unchanged on disk.
            using (var host = new Host("{ \"sounds\": [ }"))
            {
                Assert.Contains("[ERROR] config.json не прочитан (некорректный JSON: строка 1, позиция 15)", host.Log);
                Assert.Equal("{ \"sounds\": [ }", File.ReadAllText(Host.InFolder("config.json")));
            }
        }

        [Fact]
        public void Play_PlaysTheFittedWavInstead()
        {
            // The file is 2 s, stereo, with a 0.9 peak; the game's clip logs as 1 s mono with a
            // 0.5 peak, and the fitted clip takes on all three.
            Host.WriteWav("shot.wav", 2f, 2, 0.9f);
            // The game's sources hold their clips before the plugin loads.
            AudioSource[] sources = Enumerable.Range(0, 4).Select(i => Host.Source(Host.Clip("shot", peak: 0.5f))).ToArray();
            AudioSource untrimmed = Host.Source(Host.Clip("long"));
            using (var host = new Host("{ \"sounds\": { \"shot\": \"shot.wav\", \"long\": \"shot.wav\" }, \"noTrim\": [\"long\"], \"fadeOutSeconds\": 0.1 }"))
            {
                sources[0].Play();
                AudioClip fitted = sources[0].clip;
                Assert.Equal("shot_fit", fitted.name);
                Assert.Equal(1f, fitted.length, 3);
                Assert.Equal(1, fitted.channels);
                Assert.Equal(0.5f, Peak(fitted), 2);
                float[] data = new float[fitted.samples];
                fitted.GetData(data, 0);
                // The 0.1 s fade-out ends at exactly zero; 200 samples before the end the bound
                // allows 0.5 × 200/800 + 0.01 = 0.135, which assumes the fade spans 800 samples.
                Assert.Equal(0f, data[data.Length - 1]);
                Assert.True(Math.Abs(data[data.Length - 200]) < 0.5f * 200 / 800 + 0.01f);

                // noTrim keeps the file's full 2 s length for "long".
                untrimmed.Play();
                Assert.Equal(2f, untrimmed.clip.length, 3);

                // Play(0UL) is logged as Play(delay); each play entry point gets the fitted clip.
                sources[1].Play(0UL);
                sources[2].PlayDelayed(0.1f);
                sources[3].PlayScheduled(1.0);
                Assert.Contains("[audio] Play(delay) 'shot_fit' (1.000 s, 1 ch)", host.Output);
                Assert.Contains("[audio] PlayDelayed 'shot_fit'", host.Output);
                Assert.Contains("[audio] PlayScheduled 'shot_fit'", host.Output);
                // "'shot' (" is how the original clip appears in the output, so zero means it
                // never played.
                Assert.Equal(0, Count(host.Output, "'shot' ("));
            }
        }

        [Fact]
        public void ClipArguments_PlayTheReplacement()
        {
            Host.WriteWav("shot.wav", 2f, 2, 0.9f);
            using (var host = new Host(ShotConfig + "}"))
            {
                AudioClip clip = Host.Clip("shot");
                AudioSource source = Host.Source(Host.Clip("other"));
                // These calls take the clip as an argument, so both overloads of each are replaced
                // even though the source holds another clip.
                source.PlayOneShot(clip);
                source.PlayOneShot(clip, 0.5f);
                AudioSource.PlayClipAtPoint(clip, new Vector3(1f, 0f, 0f));
                AudioSource.PlayClipAtPoint(clip, new Vector3(1f, 0f, 0f), 0.5f);
                Assert.Equal(2, Count(host.Output, "[audio] PlayOneShot 'shot_fit' (1.000 s, 1 ch)"));
                Assert.Equal(2, Count(host.Output, "[audio] PlayClipAtPoint 'shot_fit' (1.000 s, 1 ch)"));
                Assert.Equal(0, Count(host.Output, "'shot' ("));
            }
        }

        [Fact]
        public void ClipAssignment_IsReplacedOnlyWithPatchClipSetter()
        {
            Host.WriteWav("shot.wav", 2f, 2, 0.9f);
            // Host.Source assigns the clip; the swap happens at assignment only while
            // patchClipSetter is on.
            using (new Host(ShotConfig + "}"))
                Assert.Equal("shot_fit", Host.Source(Host.Clip("shot")).clip.name);
            using (new Host(ShotConfig + ", \"patchClipSetter\": false }"))
                Assert.Equal("shot", Host.Source(Host.Clip("shot")).clip.name);
        }

        [Fact]
        public void Mute_SkipsTheSound()
        {
            // No file is needed: mute alone stops every play of "shot".
            using (var host = new Host("{ \"mute\": [\"shot\"] }"))
            {
                AudioClip clip = Host.Clip("shot");
                Host.Source(clip).Play();
                Host.Source(clip).PlayOneShot(clip);
                Assert.DoesNotContain("[audio]", host.Output);
            }
        }

        [Fact]
        public void Spatial_PlaysAtTheSourceIn3DWithTheFilters()
        {
            Host.WriteWav("shot.wav", 2f, 2, 0.9f);
            // A spatial sound plays on a separate object at the source's position, with the
            // configured volume, full 3D blend, distance range and filters; "cave" matches the
            // preset Cave regardless of case.
            using (var host = new Host(ShotConfig + ", \"spatial\": [\"shot\"], \"minDistance\": 2, \"maxDistance\": 30, \"trackVolume\": 0.7, " +
                "\"echo\": true, \"echoDelayMs\": 250, \"echoDecayRatio\": 0.3, \"echoWetMix\": 0.4, \"echoDryMix\": 0.9, \"lowPassHz\": 3000, \"reverbPreset\": \"cave\" }"))
            {
                Host.Source(Host.Clip("shot"), new Vector3(1f, 2f, 3f)).Play();
                Assert.Contains("[audio] Play 'shot_fit' (1.000 s, 1 ch) on 'SoundReplacer: shot' at (1.0, 2.0, 3.0) volume=0.70 spatialBlend=1.00 distance=2.0..30.0 " +
                    "echo(delay=250, decay=0.30, wet=0.40, dry=0.90) lowpass(3000 Hz) reverb(Cave)", host.Output);
                // The track object lives while its 1 s clip plays: it still exists after 0.5 s and
                // is gone after 1.1 s in total.
                Func<bool> trackLives = () => Resources.FindObjectsOfTypeAll<GameObject>().Any(o => o.name == "SoundReplacer: shot");
                UnityEngine.Object.RunFrame(0.5f);
                Assert.True(trackLives());
                UnityEngine.Object.RunFrame(0.6f);
                Assert.False(trackLives());
            }
            using (var host = new Host(ShotConfig + ", \"spatial\": [\"shot\"], \"reverbPreset\": \"church\" }"))
            {
                Host.Source(Host.Clip("shot")).Play();
                Assert.Contains("неизвестный пресет реверберации 'church'", host.Log);
                // An unknown preset is logged and dropped; the defaults give distance 3..40, and
                // no filter text follows on that line.
                Assert.Contains("distance=3.0..40.0\n", host.Output.Replace("\r", string.Empty));
                // With PlayClipAtPoint, the spatial track is placed at the given point.
                AudioSource.PlayClipAtPoint(Host.Clip("shot"), new Vector3(4f, 5f, 6f));
                Assert.Contains("on 'SoundReplacer: shot' at (4.0, 5.0, 6.0)", host.Output);
            }
        }

        [Fact]
        public void OncePerFile_SkipsARepeatWithinTheWindow()
        {
            Host.WriteWav("shot.wav", 2f, 2, 0.9f);
            // The second play within 0.3 s is dropped; after 350 ms, passed without frames, it
            // plays again, so the window is measured in real time.
            using (var host = new Host(ShotConfig + ", \"oncePerFile\": true, \"onceWindowSeconds\": 0.3 }"))
            {
                AudioClip clip = Host.Clip("shot");
                Host.Source(clip).PlayOneShot(clip);
                Host.Source(clip).PlayOneShot(clip);
                Assert.Equal(1, Count(host.Output, "[audio] PlayOneShot"));
                Thread.Sleep(350);
                Host.Source(clip).PlayOneShot(clip);
                Assert.Equal(2, Count(host.Output, "[audio] PlayOneShot"));
            }
        }

        [Fact]
        public void LogPlays_LogsEachPlayAndReplacement()
        {
            Host.WriteWav("shot.wav", 2f, 2, 0.9f);
            // Every play is logged under the original clip's name, whether or not it is mapped,
            // and the replacement gets its own line.
            using (var host = new Host(ShotConfig + ", \"logPlays\": true }"))
            {
                AudioClip clip = Host.Clip("shot");
                Host.Source(Host.Clip("plain")).PlayOneShot(clip);
                Host.Source(Host.Clip("plain")).Play();
                Assert.Contains("играет звук: 'shot' (1.00 c, 1 кан.)", host.Log);
                Assert.Contains("играет звук: 'plain' (1.00 c, 1 кан.)", host.Log);
                Assert.Contains("подмена: 'shot' -> 'shot_fit'", host.Log);
            }
        }

        [Fact]
        public void UnusableFiles_AreReportedOnceAndStaySilent()
        {
            // Each failure kind is logged once even though it is played twice, and nothing plays
            // at all, not even the original.
            File.WriteAllText(Host.InFolder("bad.wav"), "RIFF but not a wave file at all, just text here");
            File.WriteAllText(Host.InFolder("bad.ogg"), "not an ogg stream");
            // WAV content named .mp3 is refused because of its extension alone.
            Host.WriteWav("sound.mp3", 1f, 1, 0.5f);
            using (var host = new Host("{ \"sounds\": { \"gone\": \"gone.wav\", \"mp3\": \"sound.mp3\", \"bad\": \"bad.wav\", \"badogg\": \"bad.ogg\" } }"))
            {
                foreach (string name in new[] { "gone", "mp3", "bad", "badogg" })
                {
                    AudioClip clip = Host.Clip(name);
                    Host.Source(clip).Play();
                    Host.Source(clip).PlayOneShot(clip);
                    Assert.Equal(1, Count(host.Log, "звук '" + name + "' не заменён"));
                }
                Assert.Contains("не заменён: файл не найден", host.Log);
                Assert.Contains("не заменён: поддерживаются только файлы .wav и .ogg", host.Log);
                Assert.Contains("не заменён: нет сигнатуры WAVE", host.Log);
                Assert.Contains("'badogg' не заменён: cannot decode the Ogg Vorbis data", host.Log);
                Assert.DoesNotContain("[audio]", host.Output);
            }
        }

        [Fact]
        public void Ogg_PlaysTheDecodedFittedClip()
        {
            File.Copy(Path.Combine(Host.Folder, "data", "tone.ogg"), Host.InFolder("tone.ogg"), true);
            // With matchLength off, the decoded 1.5 s length is kept, while the volume is still
            // matched to 0.5.
            using (var host = new Host("{ \"sounds\": { \"wind\": \"tone.ogg\" }, \"matchLength\": false }"))
            {
                AudioSource source = Host.Source(Host.Clip("wind"));
                source.Play();
                Assert.Contains("[audio] Play 'tone_fit' (1.500 s, 1 ch)", host.Output);
                Assert.Equal(22050, source.clip.frequency);
                Assert.Equal(0.5f, Peak(source.clip), 2);
            }
        }

        [Fact]
        public void Disabled_LeavesTheGameSoundsAlone()
        {
            Host.WriteWav("shot.wav", 2f, 2, 0.9f);
            // enabled false overrides both sounds and mute, so the original plays.
            using (var host = new Host(ShotConfig + ", \"enabled\": false, \"mute\": [\"shot\"] }"))
            {
                Host.Source(Host.Clip("shot")).Play();
                Assert.Contains("мод выключен", host.Log);
                Assert.Contains("[audio] Play 'shot' (1.000 s, 1 ch)", host.Output);
            }
        }

        [Fact]
        public void Catalog_ListsPlayedAndLoadedClips()
        {
            using (var host = new Host("{}"))
            {
                // The clip is 0.5 s and 2 channels and is played twice; cat-idle is only created,
                // so it is listed with 0 plays and defaults of 2 s and 1 channel.
                AudioClip shot = Host.Clip("cat-shot", 0.5f, 2);
                Host.Clip("cat-idle", 2f);
                Host.Source(shot).Play();
                Host.Source(shot).Play();
                // The first write waits 5 seconds after the start, then frames write it.
                Thread.Sleep(5100);
                // A frame after the delay triggers the write.
                UnityEngine.Object.RunFrame(0.1f);
                SoundCatalog catalog;
                string error;
                Assert.True(SoundCatalog.TryLoad(Host.InFolder("catalog.json"), out catalog, out error), error);
                SoundCatalogEntry played = catalog.Sounds.Single(s => s.Name == "cat-shot");
                SoundCatalogEntry loaded = catalog.Sounds.Single(s => s.Name == "cat-idle");
                Assert.Equal(new object[] { 2, 0.5f, 2 }, new object[] { played.Plays, played.Length, played.Channels });
                Assert.Equal(new object[] { 0, 2f, 1 }, new object[] { loaded.Plays, loaded.Length, loaded.Channels });
            }
            // With exportCatalog off, no file is written even at Stop.
            using (var host = new Host("{ \"exportCatalog\": false }"))
            {
                Host.Source(Host.Clip("cat-shot")).Play();
                host.Stop();
                Assert.False(File.Exists(Host.InFolder("catalog.json")));
            }
        }

        [Fact]
        public void Shutdown_RemovesThePatchesAndClosesTheLog()
        {
            Host.WriteWav("shot.wav", 2f, 2, 0.9f);
            using (var host = new Host(ShotConfig + "}"))
            {
                Host.Source(Host.Clip("shot")).Play();
                // Stop writes the catalog at once and releases the log file.
                host.Stop();
                Assert.True(File.Exists(Host.InFolder("catalog.json")));
                // Opening with FileShare.None succeeds only if the plugin no longer holds the log
                // file open.
                using (new FileStream(Host.InFolder("SoundReplacer.log"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                // After Stop, both assigning and playing keep the original clip.
                AudioSource after = Host.Source(Host.Clip("shot"));
                after.Play();
                Assert.Equal("shot", after.clip.name);
                Assert.Contains("[audio] Play 'shot' (1.000 s, 1 ch)", host.Output);
            }
        }
    }
}
