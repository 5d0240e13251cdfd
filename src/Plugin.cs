/*
 * Runs when the loader attaches the plugin. It sets Instance, opens the log beside the assembly,
 * loads or creates the config, then builds the catalog collector and the replacement manager. Only
 * when the config is enabled does it install the audio backend with that manager. Each frame
 * passes loaded clips to the catalog, and on destroy the backend is removed, the catalog is
 * written and the log is closed, in that order.
 */
using System.IO;
using BepInEx;
using SoundReplacer.Audio;
using SoundReplacer.Catalog;
using SoundReplacer.Logging;
using SoundReplacer.Shared;

namespace SoundReplacer
{
    /// <summary>
    /// Точка входа BepInEx: читает config.json рядом с SoundReplacer.dll, ставит перехват звуков и
    /// ведёт catalog.json; лог — SoundReplacer.log там же.
    /// </summary>
    [BepInPlugin("com.soundreplacer.repo", "SoundReplacer", "1.8.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stays null when the mod is disabled, which is why OnDestroy checks it before
        /// uninstalling.
        /// </summary>
        private ISoundBackend _backend;

        /// <summary>Загруженный плагин; патчи без него пропускают звуки как есть.</summary>
        public static Plugin Instance { get; private set; }

        public SoundReplacementManager Replacements { get; private set; }

        public CatalogCollector Catalog { get; private set; }

        private void Awake()
        {
            Instance = this;
            string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            ModLog.Initialize(Path.Combine(folder, "SoundReplacer.log"), Logger);

            string configPath = Path.Combine(folder, ReplacerConfig.FileName);
            ReplacerConfig config;
            string error;
            // A missing file is written out with the defaults. A file that exists but cannot be
            // read is left untouched, and the defaults are used only in memory, so a broken
            // config.json is never overwritten.
            if (!File.Exists(configPath))
            {
                config = new ReplacerConfig();
                if (config.Save(configPath, out error))
                    ModLog.Info("config.json не найден — создан с настройками по умолчанию: " + configPath);
                else
                    ModLog.Error("не удалось записать config.json: " + error);
            }
            else if (!ReplacerConfig.TryLoad(configPath, out config, out error))
            {
                ModLog.Error("config.json не прочитан (" + error + ") — файл не изменён, используются настройки по умолчанию");
                config = new ReplacerConfig();
            }
            ModLog.Info("настройки: " + config.Describe());

            // The collector is created even when the mod is disabled, because Update and OnDestroy
            // call it unconditionally.
            Catalog = new CatalogCollector(Path.Combine(folder, SoundCatalog.FileName), config.ExportCatalog);
            Replacements = new SoundReplacementManager(config, folder);
            if (config.Enabled)
            {
                _backend = new HarmonyAudioBackend();
                _backend.Install(Replacements);
            }
            else
            {
                ModLog.Info("мод выключен (enabled: false) — звуки игры не подменяются");
            }
        }

        private void Update()
        {
            Catalog.ScanLoadedClips();
            Catalog.Tick();
        }

        private void OnDestroy()
        {
            if (_backend != null)
                _backend.Uninstall();
            Catalog.WriteNow();
            ModLog.Shutdown();
        }
    }
}
