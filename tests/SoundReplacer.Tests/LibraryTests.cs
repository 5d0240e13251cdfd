/*
 * Tests the shared library calls one at a time: config and catalog parsing, saving and
 * round-tripping, JSON writing, WAV decoding and the mod log. Each test builds its input as a
 * string or in a temp path, calls a static entry point, and checks both the returned object and
 * the exact error text, because those strings are what the plugin logs. Tests that change
 * process-wide state (thread culture, console output, log level) restore it in finally blocks, so
 * later tests see the defaults.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using SoundReplacer.Audio;
using SoundReplacer.Logging;
using SoundReplacer.Shared;
using UnityEngine;
using Xunit;

namespace SoundReplacer.Tests
{
    /// <summary>The calls the files offer to the plugin and to each other.</summary>
    public class LibraryTests
    {
        [Fact]
        public void ReplacerConfig_ReadsWritesAndFallsBack()
        {
            string error;
            // The input has wrong types on purpose: a string for enabled, a fraction for version,
            // padded names, a number and an empty string in mute, and empty or numeric sound
            // paths. The assertions show that strings are trimmed, that non-string and empty
            // entries are dropped, and that version is forced to CurrentVersion.
            ReplacerConfig config = ReplacerConfig.FromJson(
                "{ \"enabled\": \"yes\", \"version\": 1.5, \"fadeOutSeconds\": 0.25, \"reverbPreset\": \" Cave \", \"mute\": [\" a \", 3, \"\"], " +
                "\"spatial\": [\"s\"], \"noTrim\": [\"n\"], \"sounds\": { \" Shot \": \" sfx/shot.wav \", \"empty\": \"\", \"num\": 5 } }", out error);
            Assert.Null(error);
            Assert.True(config.Enabled);
            Assert.Equal(ReplacerConfig.CurrentVersion, config.Version);
            Assert.Equal(0.25, config.FadeOutSeconds);
            Assert.Equal("Cave", config.ReverbPreset);
            Assert.Equal(new[] { "a" }, config.Mute);
            // Sounds is searched by Key, so it enumerates as key/value pairs; Describe below
            // reports sounds=1, which shows the empty and numeric entries were dropped.
            Assert.Equal("sfx/shot.wav", config.Sounds.Single(p => p.Key == "Shot").Value);
            // Describe prints counts rather than contents for noTrim, spatial and sounds, and
            // keeps the parsed fadeOut of 0.25; mute and the reverb preset do not appear in it.
            Assert.Equal("version=1, enabled=True, patchClipSetter=True, matchLength=True, matchVolume=True, matchChannels=True, logPlays=False, noTrim=1, oncePerFile=False, fadeOut=0.25, spatial=1, sounds=1",
                config.Describe());

            // Serializing, parsing and serializing again must give identical text, so after one
            // normalizing pass ToJson is stable.
            ReplacerConfig again = ReplacerConfig.FromJson(config.ToJson(), out error);
            Assert.Equal(config.ToJson(), again.ToJson());

            // A root that is not an object gives null plus a message that names config.json.
            Assert.Null(ReplacerConfig.FromJson("[1]", out error));
            Assert.Equal("корень config.json должен быть JSON-объектом", error);
            Assert.Null(ReplacerConfig.FromJson("{ \"sounds\": [] }", out error));
            Assert.StartsWith("поле \"sounds\" должно быть объектом", error);
            Assert.Null(ReplacerConfig.FromJson("{\n  \"enabled\": tru\n}", out error));
            Assert.Equal("некорректный JSON: строка 2, позиция 17", error);
        }

        [Fact]
        public void ReplacerConfig_LoadsSavesAndResolvesFiles()
        {
            // A unique folder keeps runs apart; it is not created here, so the first TryLoad fails
            // and Save must create the folder itself.
            string folder = Path.Combine(Path.GetTempPath(), "sr-config-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, "config.json");
            ReplacerConfig loaded;
            string error;
            Assert.False(ReplacerConfig.TryLoad(path, out loaded, out error));
            Assert.StartsWith("файл не найден", error);

            var config = new ReplacerConfig { LogPlays = true };
            config.Sounds["shot"] = "sfx/shot.wav";
            Assert.True(config.Save(path, out error), error);
            config.OnceWindowSeconds = 0.5;
            // The second Save overwrites an existing file; the folder listing below checks that
            // nothing besides config.json is left behind.
            Assert.True(config.Save(path, out error), error);
            Assert.True(ReplacerConfig.TryLoad(path, out loaded, out error), error);
            Assert.Equal(config.ToJson(), loaded.ToJson());
            Assert.Equal(new[] { "config.json" }, Directory.GetFiles(folder).Select(Path.GetFileName));

            string resolved;
            // Backslashes and ".." are normalized against the folder, so this resolves to the
            // existing config.json; resolution also requires the file to exist, as the failure
            // below shows.
            Assert.True(ReplacerConfig.TryResolvePath(folder, "sfx\\..\\config.json", out resolved, out error), error);
            Assert.Equal(path, resolved);
            // An absolute path ignores the base folder.
            Assert.True(ReplacerConfig.TryResolvePath("/elsewhere", path, out resolved, out error), error);
            Assert.False(ReplacerConfig.TryResolvePath(folder, "sfx/shot.wav", out resolved, out error));
            // A missing file fails with the full combined path in the message; an empty path fails
            // as well.
            Assert.Equal("файл не найден: " + Path.Combine(folder, "sfx", "shot.wav"), error);
            Assert.False(ReplacerConfig.TryResolvePath(folder, "", out resolved, out error));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SoundCatalog_SortsByPlaysAndRoundTrips()
        {
            string error;
            // The number and the nameless entry (plays 9) are dropped, and the rest is ordered by
            // plays descending, then by name: c (4) first, then A and b (1 each) with "A" before
            // "b".
            SoundCatalog catalog = SoundCatalog.FromJson(
                "{ \"gameVersion\": \"1.2\", \"sounds\": [ { \"name\": \"b\", \"plays\": 1 }, 7, { \"plays\": 9 }, " +
                "{ \"name\": \"A\", \"plays\": 1, \"length\": 0.5, \"channels\": 2 }, { \"name\": \"c\", \"plays\": 4 } ] }", out error);
            Assert.Null(error);
            Assert.Equal(new[] { "c", "A", "b" }, catalog.Sounds.Select(s => s.Name));
            // Index 1 is "A" after sorting; its length comes back as a float.
            Assert.Equal(0.5f, catalog.Sounds[1].Length);
            Assert.Null(SoundCatalog.FromJson("\"text\"", out error));
            Assert.Equal("корень catalog.json должен быть JSON-объектом", error);

            // The file does not exist yet, so the first TryLoad must fail before Save creates it.
            string path = Path.Combine(Path.GetTempPath(), "sr-catalog-" + Guid.NewGuid().ToString("N") + ".json");
            SoundCatalog loaded;
            Assert.False(SoundCatalog.TryLoad(path, out loaded, out error));
            Assert.True(catalog.Save(path, out error), error);
            Assert.True(SoundCatalog.TryLoad(path, out loaded, out error), error);
            Assert.Equal(catalog.ToJson(), loaded.ToJson());
            File.Delete(path);
        }

        [Fact]
        public void Json_WritesInvariantNumbersAndEscapedStrings()
        {
            // ru-RU uses a comma as its decimal separator, so matching "0.5" proves that numbers
            // are written with invariant formatting.
            CultureInfo previous = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                var root = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "f", 0.5f }, { "d", 1.25 }, { "s", "a\"b\\c\nd" }, { "n", null }, { "l", new System.Collections.Generic.List<object> { 1, true } }
                };
                // The compact form writes floats without extra digits, escapes quote, backslash
                // and newline, writes null as a literal and lists as arrays, and keeps keys in
                // insertion order.
                Assert.Equal("{\"f\":0.5,\"d\":1.25,\"s\":\"a\\\"b\\\\c\\nd\",\"n\":null,\"l\":[1,true]}", Json.Serialize(root, false));
                // The indented form uses two spaces and ": "; carriage returns are stripped so the
                // check holds with either line ending.
                Assert.Contains("\n  \"f\": 0.5,", Json.Serialize(root, true).Replace("\r", string.Empty));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previous;
            }
        }

        /// <summary>
        /// Each row encodes the same samples -1, 0 and 0.5. In 8-bit unsigned, 128 is zero and 192
        /// gives (192−128)/128 = 0.5. In 16-bit little-endian, 0x8000 = −32768 gives −1 and 0x4000
        /// = 16384 gives 0.5; 24 and 32 bits follow the same pattern. Format 3 is IEEE float, where
        /// −2 must clamp to −1.
        /// </summary>
        public static TheoryData<int, int, byte[]> WavFormats = new TheoryData<int, int, byte[]>
        {
            { 1, 8, new byte[] { 0, 128, 192 } },
            { 1, 16, new byte[] { 0x00, 0x80, 0, 0, 0x00, 0x40 } },
            { 1, 24, new byte[] { 0, 0, 0x80, 0, 0, 0, 0, 0, 0x40 } },
            { 1, 32, new byte[] { 0, 0, 0, 0x80, 0, 0, 0, 0, 0, 0, 0, 0x40 } },
            { 3, 32, BitConverter.GetBytes(-2f).Concat(BitConverter.GetBytes(0f)).Concat(BitConverter.GetBytes(0.5f)).ToArray() }
        };

        [Theory]
        [MemberData(nameof(WavFormats))]
        public void LoadWav_DecodesEachSampleFormat(int format, int bits, byte[] data)
        {
            // The name holds bits and format so each theory row writes its own file; the clip name
            // is taken from the file name without its extension.
            string path = Path.Combine(Path.GetTempPath(), "sr-" + bits + "-" + format + ".wav");
            File.WriteAllBytes(path, Host.Wav(format, 1, 8000, bits, data));
            AudioClip clip = AudioFileLoader.LoadWav(path);
            float[] samples = new float[3];
            clip.GetData(samples, 0);
            Assert.Equal(new[] { -1f, 0f, 0.5f }, samples);
            Assert.Equal(Path.GetFileNameWithoutExtension(path), clip.name);
            Assert.Equal(8000, clip.frequency);
            File.Delete(path);
        }

        [Fact]
        public void LoadWav_RefusesWhatItDoesNotTake()
        {
            string path = Path.Combine(Path.GetTempPath(), "sr-refused.wav");
            // Writes the bytes and returns the message of the InvalidDataException that LoadWav
            // must throw.
            Func<byte[], string> refusal = bytes =>
            {
                File.WriteAllBytes(path, bytes);
                return Assert.Throws<InvalidDataException>(() => AudioFileLoader.LoadWav(path)).Message;
            };
            byte[] pcm = new byte[64];
            // The refusals follow the validation order: RIFF signature, format code, channel
            // count, sample rate (8000 is accepted, 1000 is not), bit depth, 32 bits for float, a
            // data chunk, and the length cap.
            Assert.Equal("нет сигнатуры RIFF", refusal(new byte[64]));
            Assert.Equal("поддерживается только PCM или IEEE-float WAV (format=2)", refusal(Host.Wav(2, 1, 8000, 16, pcm)));
            Assert.Equal("поддерживается 1 или 2 канала, найдено 3", refusal(Host.Wav(1, 3, 8000, 16, pcm)));
            Assert.Equal("неподдерживаемая частота дискретизации: 1000 Гц", refusal(Host.Wav(1, 1, 1000, 16, pcm)));
            Assert.Equal("неподдерживаемая разрядность: 12 бит", refusal(Host.Wav(1, 1, 8000, 12, pcm)));
            Assert.Equal("IEEE-float WAV поддерживается только с 32 битами", refusal(Host.Wav(3, 1, 8000, 16, pcm)));
            // A zero-length data payload followed by eight zero bytes gets the no-data-chunk
            // message.
            Assert.Equal("в файле нет data-чанка со звуком", refusal(Host.Wav(1, 1, 8000, 16, new byte[0]).Concat(new byte[8]).ToArray()));
            // 4000 Hz × 121 bytes of 8-bit mono is 121 seconds, one second past the 120-second
            // limit; this also shows that 4000 Hz is accepted.
            Assert.Equal("звук длиннее 120 секунд", refusal(Host.Wav(1, 1, 4000, 8, new byte[4000 * 121])));
            File.Delete(path);
            // A missing file is reported as InvalidDataException too, so callers catch a single
            // exception type.
            Assert.Equal("файл не найден", Assert.Throws<InvalidDataException>(() => AudioFileLoader.LoadWav(path)).Message);
            // The extension check ignores case and needs a dot; a bare "wav" does not count.
            Assert.True(AudioFileLoader.IsSupportedExtension("a.OGG"));
            Assert.False(AudioFileLoader.IsSupportedExtension("wav"));
        }

        [Fact]
        public void ModLog_WritesBothOutputsAboveTheMinimumLevel()
        {
            // The log's folder does not exist yet, so Initialize has to create it.
            string path = Path.Combine(Path.GetTempPath(), "sr-log-" + Guid.NewGuid().ToString("N"), "SoundReplacer.log");
            var console = new StringWriter();
            TextWriter previous = Console.Out;
            // The log source's messages are read back from the captured console.
            Console.SetOut(console);
            try
            {
                ModLog.Initialize(path, new ManualLogSource("SoundReplacer"));
                // The minimum starts at Info, so this Debug line goes to neither output.
                ModLog.Debug("скрыто");
                ModLog.Warn("предупреждение", new InvalidOperationException("причина"));
                ModLog.SetMinimumLevel(ModLogLevel.Debug);
                ModLog.Debug("отладка");
                // Shutdown closes the file before it is read below.
                ModLog.Shutdown();
            }
            finally
            {
                // ModLog is static, so the Info minimum is restored for later tests.
                ModLog.SetMinimumLevel(ModLogLevel.Info);
                Console.SetOut(previous);
            }
            string log = File.ReadAllText(path);
            Assert.DoesNotContain("скрыто", log + console);
            // File lines carry a timestamp with milliseconds and the level padded to five
            // characters; the exception's type and message follow after whitespace.
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[WARN \] предупреждение\s+InvalidOperationException: причина", log);
            Assert.Contains("[DEBUG] отладка", log);
            // The log source uses its own level names, padded, with the source name.
            Assert.Contains("[Warning:SoundReplacer] предупреждение", console.ToString());
            Assert.Contains("[Debug  :SoundReplacer] отладка", console.ToString());
            Directory.Delete(Path.GetDirectoryName(path), true);
        }
    }
}
