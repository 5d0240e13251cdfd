using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using SoundReplacer.Logging;
using SoundReplacer.Shared;

namespace SoundReplacer.Audio
{
    /// <summary>
    /// Решает по имени клипа, что играть вместо него: загружает файл из config.json при первом
    /// обращении, подгоняет его под оригинал и держит результат (и неудачу) до конца сессии.
    /// </summary>
    public sealed class SoundReplacementManager
    {
        private readonly string _pluginDirectory;
        private readonly object _sync = new object();
        /// <summary>Клип-подмена по имени оригинала; null — файл не годится, причина уже в логе.</summary>
        private readonly Dictionary<string, Loaded> _loaded = new Dictionary<string, Loaded>(StringComparer.Ordinal);
        /// <summary>Когда файл последний раз отдан на проигрывание (для oncePerFile).</summary>
        private readonly Dictionary<string, DateTime> _lastPlayUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        private sealed class Loaded
        {
            public AudioClip Clip;
            public string File;
        }

        public SoundReplacementManager(ReplacerConfig config, string pluginDirectory)
        {
            Config = config;
            _pluginDirectory = pluginDirectory;
        }

        public ReplacerConfig Config { get; private set; }

        public bool LogPlays
        {
            get { return Config.LogPlays; }
        }

        public bool PatchClipSetter
        {
            get { return Config.PatchClipSetter; }
        }

        public bool IsMuted(string name)
        {
            return name != null && Config.Mute.Contains(name);
        }

        public bool ShouldSpatialize(string name)
        {
            return name != null && Config.Spatial.Contains(name);
        }

        /// <summary>
        /// Подмена для проигрывания: false — имя не настроено; true с null — играть нечего (файл не
        /// годится или с oncePerFile он звучал меньше onceWindowSeconds назад).
        /// </summary>
        public bool TryGet(AudioClip original, out AudioClip replacement)
        {
            Loaded loaded = Lookup(original);
            replacement = loaded == null ? null : loaded.Clip;
            if (loaded == null || replacement == null)
                return loaded != null;

            if (Config.OncePerFile)
            {
                DateTime now = DateTime.UtcNow;
                lock (_sync)
                {
                    DateTime last;
                    if (_lastPlayUtc.TryGetValue(loaded.File, out last) && (now - last).TotalSeconds < Config.OnceWindowSeconds)
                    {
                        ModLog.Debug("звук '" + original.name + "' пропущен: файл уже звучал менее " + Config.OnceWindowSeconds + " c назад");
                        replacement = null;
                        return true;
                    }
                    _lastPlayUtc[loaded.File] = now;
                }
            }

            if (Config.LogPlays)
                ModLog.Info("подмена: '" + original.name + "' -> '" + replacement.name + "' (" + loaded.File + ")");
            return true;
        }

        /// <summary>Та же подмена при присваивании клипа источнику: это не проигрывание.</summary>
        public bool TryGetForAssignment(AudioClip original, out AudioClip replacement)
        {
            Loaded loaded = Lookup(original);
            replacement = loaded == null ? null : loaded.Clip;
            return loaded != null;
        }

        private Loaded Lookup(AudioClip original)
        {
            // A track that TrackHost starts plays an already chosen replacement: looking it up
            // again could start the same track without end.
            if (original == null || TrackHost.Starting || !Config.Sounds.ContainsKey(original.name))
                return null;
            lock (_sync)
            {
                Loaded loaded;
                if (!_loaded.TryGetValue(original.name, out loaded))
                {
                    loaded = Load(original);
                    _loaded[original.name] = loaded;
                }
                return loaded;
            }
        }

        private Loaded Load(AudioClip original)
        {
            string name = original.name;
            string file = Config.Sounds[name];
            string path;
            string error;
            if (!ReplacerConfig.TryResolvePath(_pluginDirectory, file, out path, out error))
            {
                AudioFileLoader.LogFailure(name, file, error);
                return new Loaded { File = file };
            }
            if (!AudioFileLoader.IsSupportedExtension(path))
            {
                AudioFileLoader.LogFailure(name, path, "поддерживаются только файлы .wav и .ogg");
                return new Loaded { File = path };
            }

            AudioClip custom;
            try
            {
                custom = string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase)
                    ? AudioFileLoader.LoadWav(path)
                    : LoadOgg(path, name);
            }
            catch (Exception ex)
            {
                AudioFileLoader.LogFailure(name, path, ex.Message);
                return new Loaded { File = path };
            }
            if (custom == null)
                return new Loaded { File = path };

            AudioClip fitted = ClipFitter.Fit(original, custom,
                Config.MatchLength && !Config.NoTrim.Contains(name), Config.MatchVolume, Config.MatchChannels,
                Config.FadeOutSeconds);
            ModLog.Info("звук '" + name + "' заменяется файлом " + path);
            return new Loaded { Clip = fitted ?? custom, File = path };
        }

        /// <summary>
        /// .ogg читается так, как Unity-плагин читает локальный файл: UnityWebRequest по file-URI.
        /// Неудачный запрос уходит в лог, и звук остаётся без подмены (null).
        /// </summary>
        private static AudioClip LoadOgg(string path, string originalName)
        {
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
            {
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                while (!operation.isDone)
                    Thread.Sleep(1);
                if (request.result != UnityWebRequest.Result.Success)
                {
                    AudioFileLoader.LogFailure(originalName, path, request.error);
                    return null;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                clip.name = Path.GetFileNameWithoutExtension(path);
                return clip;
            }
        }
    }
}
