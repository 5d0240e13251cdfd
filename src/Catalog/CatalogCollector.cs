/*
 * Records the name of every AudioClip seen during a session, either when it plays through Observe
 * or when ScanLoadedClips finds it loaded in memory, and periodically writes the set as a
 * SoundCatalog to a JSON file. All entries live in one dictionary guarded by _sync, and any change
 * sets _dirty, which WriteNow clears when it takes a snapshot. Tick is meant to be called
 * repeatedly and allows a write at most every ten seconds, while WriteNow can be called directly
 * to flush. When the collector is disabled, every public method except Count returns at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SoundReplacer.Shared;
using SoundReplacer.Logging;
using UnityEngine;

namespace SoundReplacer.Catalog
{
    /// <summary>
    /// Собирает имена всех проигранных и загруженных клипов за сессию в <c>catalog.json</c>.
    /// Имена приходят из двух источников: проигрываемые клипы (<see cref="Observe"/>) и
    /// сканирование загруженных AudioClip (<see cref="ScanLoadedClips"/>).
    /// </summary>
    public sealed class CatalogCollector
    {
        /// <summary>
        /// Cap on distinct names. Once it is reached, new names are dropped, but existing entries
        /// keep counting plays.
        /// </summary>
        private const int MaxEntries = 20000;

        private readonly string _path;
        private readonly bool _enabled;

        private readonly object _sync = new object();
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Set whenever an entry changes. WriteNow skips writing when this is clear and the file
        /// already exists.
        /// </summary>
        private bool _dirty;
        private bool _limitLogged;
        /// <summary>
        /// The first write is allowed no earlier than five seconds after construction. Tick then
        /// pushes this ten seconds ahead after each attempt.
        /// </summary>
        private DateTime _nextWriteUtc = DateTime.UtcNow.AddSeconds(5.0);
        /// <summary>
        /// MinValue lets the first scan run immediately.
        /// </summary>
        private DateTime _nextScanUtc = DateTime.MinValue;

        /// <summary>
        /// Per-name statistics. Plays stays 0 for names that a scan found but that were never
        /// observed playing.
        /// </summary>
        private sealed class Entry
        {
            public int Plays;
            public float Length;
            public int Channels;
            public DateTime LastSeenUtc;
        }

        public CatalogCollector(string path, bool enabled) { _path = path; _enabled = enabled; }

        public int Count { get { lock (_sync) { return _entries.Count; } } }

        public void Observe(AudioClip clip)
        {
            if (!_enabled || clip == null) return;
            string name = clip.name;
            if (string.IsNullOrEmpty(name)) return;
            lock (_sync)
            {
                Entry entry;
                if (!_entries.TryGetValue(name, out entry))
                {
                    // The limit only blocks new names. An already known name skips this branch and
                    // still reaches the counter below.
                    if (_entries.Count >= MaxEntries)
                    {
                        // The warning is logged once per collector, so a full catalog produces a
                        // single message.
                        if (!_limitLogged) { _limitLogged = true; ModLog.Warn("каталог достиг лимита " + MaxEntries + " имён, новые имена игнорируются"); }
                        return;
                    }
                    entry = new Entry();
                    _entries[name] = entry;
                }
                entry.Plays++;
                entry.LastSeenUtc = DateTime.UtcNow;
                // Length and Channels come from the first clip that reports a positive length. A
                // name that a scan registered with length 0 is therefore filled in here later.
                if (entry.Length <= 0) { entry.Length = clip.length; entry.Channels = clip.channels; }
                _dirty = true;
            }
        }

        /// <summary>Приносит уже загруженные игрой клипы, которые еще не отыграли.</summary>
        public void ScanLoadedClips()
        {
            if (!_enabled) return;
            DateTime now = DateTime.UtcNow;
            // The next scan time is set before scanning, so a scan that throws also waits ten
            // seconds before the next try.
            if (now < _nextScanUtc) return;
            _nextScanUtc = now.AddSeconds(10.0);
            try
            {
                AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
                int added = 0;
                foreach (AudioClip clip in clips)
                {
                    if (clip == null) continue;
                    string name = clip.name;
                    if (string.IsNullOrEmpty(name)) continue;
                    // Register only adds unknown names and never increments Plays, so a scan
                    // leaves the counts of already observed clips unchanged.
                    if (Register(name, clip)) added++;
                }
                if (added > 0) ModLog.Info("каталог: добавлено " + added + " новых имён, всего " + Count);
            }
            catch (Exception e) { ModLog.Warn("сканирование AudioClip не удалось: " + e.Message); }
        }

        public void Tick()
        {
            if (!_enabled) return;
            if (DateTime.UtcNow < _nextWriteUtc) return;
            _nextWriteUtc = DateTime.UtcNow.AddSeconds(10.0);
            WriteNow();
        }

        public void WriteNow()
        {
            if (!_enabled) return;
            SoundCatalog snapshot;
            lock (_sync)
            {
                if (_entries.Count == 0) return;
                // A clean state is still written when the file is missing, so a deleted
                // catalog.json is recreated on the next call.
                if (!_dirty && File.Exists(_path)) return;
                _dirty = false;
                // The snapshot is built under the lock and saved outside it, so file I/O does not
                // hold _sync while Observe runs on other threads.
                snapshot = BuildLocked();
            }

            string error;
            if (!snapshot.Save(_path, out error))
            {
                ModLog.Warn("не удалось записать catalog.json: " + error);
                // A failed save marks the data dirty again, so the next Tick retries the write.
                lock (_sync) { _dirty = true; }
            }
            else ModLog.Debug("catalog.json обновлён: " + snapshot.Sounds.Count + " записей");
        }

        /// <summary>
        /// Returns true only when a new entry was added. A known name and a full catalog both
        /// return false.
        /// </summary>
        private bool Register(string name, AudioClip clip)
        {
            lock (_sync)
            {
                if (_entries.ContainsKey(name)) return false;
                if (_entries.Count >= MaxEntries) return false;
                _entries[name] = new Entry
                {
                    Length = clip == null ? 0f : clip.length,
                    Channels = clip == null ? 0 : clip.channels,
                    LastSeenUtc = DateTime.UtcNow
                };
                _dirty = true;
                return true;
            }
        }

        /// <summary>
        /// Must be called with _sync held, because it enumerates _entries.
        /// </summary>
        private SoundCatalog BuildLocked()
        {
            var catalog = new SoundCatalog
            {
                GeneratedUtc = DateTime.UtcNow.ToString("o"),
                GameVersion = Application.version,
                UnityVersion = Application.unityVersion,
                ModVersion = "1.8.0"
            };
            // Популярные имена — в начале.
            foreach (KeyValuePair<string, Entry> pair in _entries.OrderByDescending(pair => pair.Value.Plays).ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Example: plays c=5, A=3 and b=3 give the order c, A, b, because ties are ordered
                // by name ignoring case.
                catalog.Sounds.Add(new SoundCatalogEntry
                {
                    Name = pair.Key,
                    Plays = pair.Value.Plays,
                    Length = pair.Value.Length,
                    Channels = pair.Value.Channels,
                    LastSeenUtc = pair.Value.LastSeenUtc.ToString("o")
                });
            }
            return catalog;
        }
    }
}
