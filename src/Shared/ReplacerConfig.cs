/*
 * Holds the mod's settings, converts them to and from JSON, loads and saves the config file, and
 * turns configured sound paths into absolute file paths. The constructor sets every default.
 * FromJson starts from a fresh instance and overrides each field read from the parsed object,
 * using the same default values for missing keys. Lists and the sounds map are filled with trimmed
 * entries, skipping anything that is not a non-empty string. Save writes through a temporary file,
 * so the target is replaced only once the new content is fully written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SoundReplacer.Shared
{
    /// <summary>
    /// Модель <c>config.json</c>: составление подмен без перекомпиляции мода.
    /// Ключ объекта <c>sounds</c> — имя проигрываемого клипа, значение — путь к WAV:
    /// абсолютный либо относительно папки мода.
    /// </summary>
    public sealed class ReplacerConfig
    {
        /// <summary>
        /// Written into new configs. FromJson still returns a config when the file states a higher
        /// value.
        /// </summary>
        public const int CurrentVersion = 1;
        public const string FileName = "config.json";

        public int Version { get; set; }
        public bool Enabled { get; set; }

        public bool PatchClipSetter { get; set; }

        /// <summary>Вести catalog.json со всеми увиденными именами.</summary>
        public bool ExportCatalog { get; set; }

        /// <summary>Обрезать/паддить подмену до длины оригинала.</summary>
        public bool MatchLength { get; set; }

        /// <summary>Уравнять пиковый уровень подмены с оригиналом.</summary>
        public bool MatchVolume { get; set; }

        /// <summary>Подводить подмену к числу каналов проигрываемого клипа.</summary>
        public bool MatchChannels { get; set; }

        /// <summary>Писать каждое применение подмены в лог.</summary>
        public bool LogPlays { get; set; }

        /// <summary>Не укорачивать подмену этих имён.</summary>
        public List<string> NoTrim { get; private set; }

        /// <summary>Отыгрывать подмену не чаще <see cref="OnceWindowSeconds"/>.</summary>
        public bool OncePerFile { get; set; }

        /// <summary>
        /// Time window used with OncePerFile. The default is 2 seconds.
        /// </summary>
        public double OnceWindowSeconds { get; set; }

        /// <summary>Длительность затухания звука; 0 выключает.</summary>
        public double FadeOutSeconds { get; set; }

        /// <summary>Имена клипов, к звукам которых применяется <see cref="MinDistance"/>/<see cref="MaxDistance"/>.</summary>
        public List<string> Spatial { get; private set; }

        /// <summary>Дистанция полной громкости для клипов из <see cref="Spatial"/>.</summary>
        public double MinDistance { get; set; }

        /// <summary>
        /// Upper distance paired with MinDistance for clips listed in Spatial. The default is 40.
        /// </summary>
        public double MaxDistance { get; set; }

        public double TrackVolume { get; set; }

        public bool Echo { get; set; }

        /// <summary>
        /// The echo defaults are a 500 ms delay, decay 0.5, wet mix 0.5 and dry mix 1.0.
        /// </summary>
        public double EchoDelayMs { get; set; }

        public double EchoDecayRatio { get; set; }

        public double EchoWetMix { get; set; }

        public double EchoDryMix { get; set; }

        /// <summary>Срез высоких, Гц; 0 выключает.</summary>
        public double LowPassHz { get; set; }

        /// <summary>Пресет реверберации; пусто выключает.</summary>
        public string ReverbPreset { get; set; }

        /// <summary>
        /// Clip names filled from the JSON array "mute" with trimmed, non-empty strings.
        /// </summary>
        public List<string> Mute { get; private set; }

        /// <summary>Подмена по имени клипа.</summary>
        public Dictionary<string, string> Sounds { get; private set; }

        /// <summary>
        /// Every default here matches the fallback passed to the corresponding Json getter in
        /// FromJson. If one side changes without the other, a missing key and a new instance will
        /// disagree.
        /// </summary>
        public ReplacerConfig()
        {
            Version = CurrentVersion;
            Enabled = true;
            PatchClipSetter = true;
            ExportCatalog = true;
            MatchLength = true;
            MatchVolume = true;
            MatchChannels = true;
            LogPlays = false;
            NoTrim = new List<string>();
            OncePerFile = false;
            OnceWindowSeconds = 2.0;
            FadeOutSeconds = 0.0;
            Spatial = new List<string>();
            MinDistance = 3.0;
            MaxDistance = 40.0;
            TrackVolume = 1.0;
            Echo = false;
            EchoDelayMs = 500.0;
            EchoDecayRatio = 0.5;
            EchoWetMix = 0.5;
            EchoDryMix = 1.0;
            LowPassHz = 0.0;
            ReverbPreset = string.Empty;
            Mute = new List<string>();
            // Ordinal comparison makes clip names case-sensitive, so "Hit" and "hit" are separate
            // keys.
            Sounds = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public string ToJson()
        {
            var root = new Dictionary<string, object>(StringComparer.Ordinal);
            root["version"] = Version;
            root["enabled"] = Enabled;
            root["patchClipSetter"] = PatchClipSetter;
            root["exportCatalog"] = ExportCatalog;
            root["matchLength"] = MatchLength;
            root["matchVolume"] = MatchVolume;
            root["matchChannels"] = MatchChannels;
            root["logPlays"] = LogPlays;
            root["oncePerFile"] = OncePerFile;
            root["onceWindowSeconds"] = OnceWindowSeconds;
            root["fadeOutSeconds"] = FadeOutSeconds;
            // Lists are copied element by element into List<object> before serialization, keeping
            // their order.
            var spatial = new List<object>(Spatial.Count);
            foreach (var s in Spatial) spatial.Add(s);
            root["spatial"] = spatial;
            root["minDistance"] = MinDistance;
            root["maxDistance"] = MaxDistance;
            root["trackVolume"] = TrackVolume;
            root["echo"] = Echo;
            root["echoDelayMs"] = EchoDelayMs;
            root["echoDecayRatio"] = EchoDecayRatio;
            root["echoWetMix"] = EchoWetMix;
            root["echoDryMix"] = EchoDryMix;
            root["lowPassHz"] = LowPassHz;
            root["reverbPreset"] = ReverbPreset;
            var mute = new List<object>(Mute.Count);
            foreach (var m in Mute) mute.Add(m);
            root["mute"] = mute;
            var noTrim = new List<object>(NoTrim.Count);
            foreach (var n in NoTrim) noTrim.Add(n);
            root["noTrim"] = noTrim;
            var sounds = new Dictionary<string, object>(StringComparer.Ordinal);
            // Sounds are written sorted by key in ordinal order, so the file content does not
            // depend on insertion order. For example, keys "b", "B" and "a" come out as "B", "a",
            // "b", because uppercase letters sort before lowercase ordinally.
            foreach (var pair in Sounds.OrderBy(p => p.Key, StringComparer.Ordinal)) sounds[pair.Key] = pair.Value;
            root["sounds"] = sounds;
            return Json.Serialize(root, pretty: true);
        }

        /// <summary>Разбирает <c>config.json</c>; возвращает null и описание ошибки, когда файл не годится.</summary>
        public static ReplacerConfig FromJson(string json, out string error)
        {
            error = null;
            object raw;
            string parseError;
            // Parse errors from Json.TryParse are passed to the caller unchanged.
            if (!Json.TryParse(json, out raw, out parseError))
            {
                error = parseError;
                return null;
            }

            // A valid JSON value that is not an object, such as an array, is rejected.
            var obj = Json.AsObject(raw);
            if (obj == null)
            {
                error = "корень config.json должен быть JSON-объектом";
                return null;
            }

            var cfg = new ReplacerConfig();
            // Each missing key falls back to the same value the constructor sets.
            cfg.Version = Json.GetInt(obj, "version", CurrentVersion);
            cfg.Enabled = Json.GetBool(obj, "enabled", true);
            cfg.PatchClipSetter = Json.GetBool(obj, "patchClipSetter", true);
            cfg.ExportCatalog = Json.GetBool(obj, "exportCatalog", true);
            cfg.MatchLength = Json.GetBool(obj, "matchLength", true);
            cfg.MatchVolume = Json.GetBool(obj, "matchVolume", true);
            cfg.MatchChannels = Json.GetBool(obj, "matchChannels", true);
            cfg.LogPlays = Json.GetBool(obj, "logPlays", false);
            cfg.OncePerFile = Json.GetBool(obj, "oncePerFile", false);
            cfg.OnceWindowSeconds = Json.GetDouble(obj, "onceWindowSeconds", 2.0);
            cfg.FadeOutSeconds = Json.GetDouble(obj, "fadeOutSeconds", 0.0);
            cfg.MinDistance = Json.GetDouble(obj, "minDistance", 3.0);
            cfg.MaxDistance = Json.GetDouble(obj, "maxDistance", 40.0);
            cfg.TrackVolume = Json.GetDouble(obj, "trackVolume", 1.0);
            cfg.Echo = Json.GetBool(obj, "echo", false);
            cfg.EchoDelayMs = Json.GetDouble(obj, "echoDelayMs", 500.0);
            cfg.EchoDecayRatio = Json.GetDouble(obj, "echoDecayRatio", 0.5);
            cfg.EchoWetMix = Json.GetDouble(obj, "echoWetMix", 0.5);
            cfg.EchoDryMix = Json.GetDouble(obj, "echoDryMix", 1.0);
            cfg.LowPassHz = Json.GetDouble(obj, "lowPassHz", 0.0);
            // A reverbPreset that is not a string is treated as empty. A string value is trimmed.
            cfg.ReverbPreset = (Json.Get(obj, "reverbPreset") as string ?? string.Empty).Trim();

            // Items that are not strings, or are empty, are skipped; the rest are trimmed. When
            // Json.AsArray yields null, the list stays empty. The same rule applies to noTrim and
            // spatial below.
            var mute = Json.AsArray(Json.Get(obj, "mute"));
            if (mute != null)
                foreach (var item in mute)
                {
                    var s = item as string;
                    if (!string.IsNullOrEmpty(s)) cfg.Mute.Add(s.Trim());
                }

            var noTrim = Json.AsArray(Json.Get(obj, "noTrim"));
            if (noTrim != null)
                foreach (var item in noTrim)
                {
                    var s = item as string;
                    if (!string.IsNullOrEmpty(s)) cfg.NoTrim.Add(s.Trim());
                }

            var spatial = Json.AsArray(Json.Get(obj, "spatial"));
            if (spatial != null)
                foreach (var item in spatial)
                {
                    var s = item as string;
                    if (!string.IsNullOrEmpty(s)) cfg.Spatial.Add(s.Trim());
                }

            // Unlike the lists, a sounds value that is present but not an object rejects the whole
            // config instead of being ignored.
            var soundsNode = Json.Get(obj, "sounds");
            if (soundsNode != null)
            {
                var soundsObj = Json.AsObject(soundsNode);
                if (soundsObj == null)
                {
                    error = "поле \"sounds\" должно быть объектом { \"имя\": \"путь\" }";
                    return null;
                }

                foreach (var pair in soundsObj)
                {
                    // Keys are trimmed, so " hit " and "hit" collapse into one entry, and the last
                    // one enumerated wins.
                    var key = pair.Key == null ? null : pair.Key.Trim();
                    var value = pair.Value as string;
                    // Entries with an empty key, or with a value that is not a string or is empty,
                    // are dropped without an error.
                    if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value)) continue;
                    cfg.Sounds[key] = value.Trim();
                }
            }

            // Более новая версия не считается ошибкой.
            if (cfg.Version > CurrentVersion) error = null;
            return cfg;
        }

        /// <summary>Читает файл; false и <paramref name="error"/> при ошибке. Сам файл не пишет.</summary>
        public static bool TryLoad(string path, out ReplacerConfig config, out string error)
        {
            config = null;
            error = null;
            // A missing file is reported as an error. TryLoad never returns a default config in
            // its place.
            if (!File.Exists(path))
            {
                error = "файл не найден: " + path;
                return false;
            }

            try
            {
                var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                // FromJson fills error itself. True is returned only when it produced a config.
                config = FromJson(json, out error);
                return config != null;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        public bool Save(string path, out string error)
        {
            error = null;
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Content goes to path.tmp first, so a failure while writing leaves the existing
                // config untouched.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, ToJson(), new System.Text.UTF8Encoding(false));
                if (File.Exists(path))
                    try { File.Replace(tmp, path, null); }
                    catch (Exception) { File.Delete(path); File.Move(tmp, path); }
                else File.Move(tmp, path);
                // Any exception from directory creation, writing or moving ends in the catch below
                // and becomes the error text.
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Разрешает путь из конфига в абсолютный: абсолютный путь берётся как есть,
        /// относительный — от папки плагина. Файл должен существовать.
        /// </summary>
        public static bool TryResolvePath(string pluginDirectory, string configValue, out string absolutePath, out string error)
        {
            absolutePath = null;
            error = null;
            if (string.IsNullOrEmpty(configValue)) { error = "пустой путь"; return false; }
            try
            {
                // Both slash kinds are converted to the platform separator, so "sounds/hit.wav"
                // and "sounds\hit.wav" resolve alike.
                string p = configValue.Trim().Replace('/', Path.DirectorySeparatorChar)
                                             .Replace('\\', Path.DirectorySeparatorChar);
                // A relative value is combined with pluginDirectory, and GetFullPath also
                // collapses segments such as "..". For example, "sounds/hit.wav" becomes the
                // plugin folder's sounds subfolder plus hit.wav.
                absolutePath = Path.IsPathRooted(p)
                    ? Path.GetFullPath(p)
                    : Path.GetFullPath(Path.Combine(pluginDirectory, p));
                // absolutePath stays set when the file is missing, and the error message includes
                // it.
                if (!File.Exists(absolutePath)) { error = "файл не найден: " + absolutePath; return false; }
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        /// <summary>
        /// One-line summary for logging. Lists and the map appear as counts only, and exportCatalog
        /// and the distance and effect settings are not included.
        /// </summary>
        public string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "version={0}, enabled={1}, patchClipSetter={2}, matchLength={3}, matchVolume={4}, matchChannels={5}, logPlays={6}, noTrim={7}, oncePerFile={8}, fadeOut={9}, spatial={10}, sounds={11}",
                Version, Enabled, PatchClipSetter, MatchLength, MatchVolume, MatchChannels, LogPlays, NoTrim.Count, OncePerFile, FadeOutSeconds, Spatial.Count, Sounds.Count);
        }
    }
}
