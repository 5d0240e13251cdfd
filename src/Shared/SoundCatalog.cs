/*
 * Models the catalog file: header metadata plus one entry per clip name with its play count,
 * length, channel count and last-seen time. ToJson and FromJson map it to and from JSON, writing
 * empty strings for nulls on output and using defaults for missing fields on input. FromJson
 * re-sorts entries by plays descending, then by name ignoring case, the same order
 * CatalogCollector.BuildLocked produces. TryLoad and Save wrap file access and report problems
 * through an error string, and Save writes through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SoundReplacer.Shared
{
    /// <summary>
    /// Реестр всех имён клипов, проигранных за сессию. Пишется мод-частью
    /// (CatalogCollector) в папку мода рядом с config.json.
    /// </summary>
    public sealed class SoundCatalog
    {
        public const int CurrentVersion = 1;
        public const string FileName = "catalog.json";

        public int Version { get; set; }
        /// <summary>
        /// ISO 8601 round-trip text in the "o" format, kept as a string and never parsed here.
        /// </summary>
        public string GeneratedUtc { get; set; }
        public string GameVersion { get; set; }
        public string UnityVersion { get; set; }
        public string ModVersion { get; set; }
        /// <summary>
        /// The setter is private. FromJson replaces the list with a sorted copy.
        /// </summary>
        public List<SoundCatalogEntry> Sounds { get; private set; }

        public SoundCatalog()
        {
            Version = CurrentVersion;
            Sounds = new List<SoundCatalogEntry>();
        }

        public string ToJson()
        {
            var root = new Dictionary<string, object>(StringComparer.Ordinal);
            root["version"] = Version;
            // A missing GeneratedUtc is filled with the current UTC time only in the output. It is
            // not stored back on the object.
            root["generatedUtc"] = GeneratedUtc ?? DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            root["gameVersion"] = GameVersion ?? string.Empty;
            root["unityVersion"] = UnityVersion ?? string.Empty;
            root["modVersion"] = ModVersion ?? string.Empty;
            var items = new List<object>(Sounds.Count);
            foreach (var e in Sounds)
            {
                var node = new Dictionary<string, object>(StringComparer.Ordinal);
                node["name"] = e.Name;
                node["plays"] = e.Plays;
                // Length is serialized as a float. FromJson reads it back as a double and narrows
                // it to float.
                node["length"] = e.Length;
                node["channels"] = e.Channels;
                node["lastSeenUtc"] = e.LastSeenUtc ?? string.Empty;
                items.Add(node);
            }
            root["sounds"] = items;
            return Json.Serialize(root, pretty: true);
        }

        public static SoundCatalog FromJson(string json, out string error)
        {
            error = null;
            object raw;
            string parseError;
            if (!Json.TryParse(json, out raw, out parseError)) { error = parseError; return null; }
            var obj = Json.AsObject(raw);
            // A valid JSON value that is not an object is rejected with an error.
            if (obj == null) { error = "корень catalog.json должен быть JSON-объектом"; return null; }

            var catalog = new SoundCatalog();
            catalog.Version = Json.GetInt(obj, "version", CurrentVersion);
            catalog.GeneratedUtc = Json.GetString(obj, "generatedUtc", string.Empty);
            catalog.GameVersion = Json.GetString(obj, "gameVersion", string.Empty);
            catalog.UnityVersion = Json.GetString(obj, "unityVersion", string.Empty);
            catalog.ModVersion = Json.GetString(obj, "modVersion", string.Empty);

            // Items that are not objects, or that lack a non-empty name, are skipped. Other
            // missing fields default to 0 or empty.
            var items = Json.AsArray(Json.Get(obj, "sounds"));
            if (items != null)
                foreach (var rawItem in items)
                {
                    var item = Json.AsObject(rawItem);
                    if (item == null) continue;
                    var name = Json.GetString(item, "name", null);
                    if (string.IsNullOrEmpty(name)) continue;
                    catalog.Sounds.Add(new SoundCatalogEntry
                    {
                        Name = name,
                        Plays = Json.GetInt(item, "plays", 0),
                        Length = (float)Json.GetDouble(item, "length", 0.0),
                        Channels = Json.GetInt(item, "channels", 0),
                        LastSeenUtc = Json.GetString(item, "lastSeenUtc", string.Empty)
                    });
                }
            // Entries are re-sorted whatever their order in the file. For example, plays 1, 7 and
            // 7 named "z", "b" and "A" come back as A, b, z.
            catalog.Sounds = catalog.Sounds
                .OrderByDescending(s => s.Plays)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return catalog;
        }

        public static bool TryLoad(string path, out SoundCatalog catalog, out string error)
        {
            catalog = null;
            error = null;
            // A missing file is an error, not an empty catalog.
            if (!File.Exists(path)) { error = "файл не найден: " + path; return false; }
            try
            {
                string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                catalog = FromJson(json, out error);
                return catalog != null;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        public bool Save(string path, out string error)
        {
            error = null;
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Same temporary-file write as ReplacerConfig.Save: the new content is complete on
                // disk before the target is replaced, with delete and move as the fallback when
                // File.Replace throws.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, ToJson(), new System.Text.UTF8Encoding(false));
                if (File.Exists(path))
                    try { File.Replace(tmp, path, null); }
                    catch (Exception) { File.Delete(path); File.Move(tmp, path); }
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }
    }

    /// <summary>
    /// Plain data for one catalog row. Its fields are set by CatalogCollector.BuildLocked when
    /// writing and by SoundCatalog.FromJson when reading.
    /// </summary>
    public sealed class SoundCatalogEntry
    {
        public string Name { get; set; }
        public int Plays { get; set; }
        public float Length { get; set; }
        public int Channels { get; set; }
        /// <summary>
        /// Kept as text in the "o" format. FromJson does not validate it.
        /// </summary>
        public string LastSeenUtc { get; set; }
    }
}
