using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using SoundReplacer.Catalog;
using SoundReplacer.Logging;

namespace SoundReplacer.Audio
{
    /// <summary>
    /// Backend that hooks UnityEngine.AudioSource playback entry points with Harmony.
    ///
    /// Harmony patches managed code inside this plugin's own process, so it sees the playback calls
    /// the game makes through AudioSource and can observe and change them directly.
    ///
    /// Replacing the clip of an AudioSource that is *currently playing* is out of reach: the new clip
    /// only applies on the next play call.
    /// </summary>
    public sealed class HarmonyAudioBackend : ISoundBackend
    {
        /// <summary>
        /// UnpatchAll in Uninstall removes the patches registered under this id.
        /// </summary>
        private const string HarmonyId = "com.soundreplacer.repo.audio";

        private Harmony _harmony;
        private bool _installed;

        public string Name
        {
            get { return "Harmony / AudioSource"; }
        }

        public bool Install(SoundReplacementManager manager)
        {
            // Repeated calls do nothing once patches are in place.
            if (_installed)
                return true;

            // The instance is kept after Uninstall, so a later Install reuses the same id.
            if (_harmony == null)
                _harmony = new Harmony(HarmonyId);

            int installed = 0;
            int missing = 0;

            MethodInfo playPrefix = AccessTools.Method(typeof(SourcePlayPatch), nameof(SourcePlayPatch.Prefix));
            MethodInfo argPrefix = AccessTools.Method(typeof(ClipArgumentPatch), nameof(ClipArgumentPatch.Prefix));
            MethodInfo setClipPostfix = AccessTools.Method(typeof(SetClipPatch), nameof(SetClipPatch.Postfix));

            // `play` overloads read source.clip at call time, so re-pointing the slot right before is
            // enough.
            if (Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Play), Type.EmptyTypes), playPrefix, null, ref missing))
                ++installed;
            if (Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.Play), new[] { typeof(ulong) }), playPrefix, null, ref missing))
                ++installed;
            if (Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayDelayed), new[] { typeof(float) }), playPrefix, null, ref missing))
                ++installed;
            if (Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayScheduled), new[] { typeof(double) }), playPrefix, null, ref missing))
                ++installed;

            // PlayOneShot/PlayClipAtPoint take the clip as an argument, so they are rewritten by
            // substituting the argument — the only way to affect a call that never stores a clip.
            if (Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip) }), argPrefix, null, ref missing))
                ++installed;
            if (Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip), typeof(float) }), argPrefix, null, ref missing))
                ++installed;
            if (Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayClipAtPoint), new[] { typeof(AudioClip), typeof(Vector3) }), argPrefix, null, ref missing))
                ++installed;
            if (Patch(AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayClipAtPoint), new[] { typeof(AudioClip), typeof(Vector3), typeof(float) }), argPrefix, null, ref missing))
                ++installed;

            // Some callers set clip and play separately. The postfix only acts when the manager
            // enables it, because it runs on every clip assignment.
            if (Patch(AccessTools.Method(typeof(AudioSource), "set_clip"), null, setClipPostfix, ref missing))
                ++installed;

            // A single patched method counts as success. Methods that are missing or fail to patch
            // are only counted and logged.
            _installed = installed > 0;

            ModLog.Info("Harmony backend: установлено патчей " + installed + ", недоступно " + missing);
            if (installed == 0)
                ModLog.Error("Harmony backend не установил ни одного патча — замена звуков работать не будет");
            return _installed;
        }

        public void Uninstall()
        {
            if (_harmony == null)
                return;
            try
            {
                _harmony.UnpatchAll(HarmonyId);
            }
            catch (Exception ex)
            {
                ModLog.Warn("не удалось снять Harmony-патчи: " + ex.Message);
            }
            // The flag is cleared even if unpatching threw, so a later Install patches again.
            _installed = false;
        }

        private bool Patch(MethodInfo target, MethodInfo prefix, MethodInfo postfix, ref int missing)
        {
            // The label is built before the null check, and "?" stands in when there is no target.
            string label = target == null ? "?" : target.DeclaringType.Name + "." + target.Name;
            if (target == null)
            {
                ++missing;
                ModLog.Warn("метод для патча не найден: " + label);
                return false;
            }

            try
            {
                // Harmony takes null for an unused prefix or postfix.
                _harmony.Patch(
                    target,
                    prefix != null ? new HarmonyMethod(prefix) : null,
                    postfix != null ? new HarmonyMethod(postfix) : null);
                ModLog.Debug("пропатчен " + label);
                return true;
            }
            catch (Exception ex)
            {
                ModLog.Warn("не удалось пропатчить " + label + ": " + ex.Message);
                return false;
            }
        }

        private static SoundReplacementManager Manager
        {
            // This stays null until the plugin instance exists. Every patch then lets the call run
            // untouched.
            get { return Plugin.Instance == null ? null : Plugin.Instance.Replacements; }
        }

        /// <summary>Hands the clip to the catalog collector and, when enabled, logs the play, so every
        /// patch treats a clip identically.</summary>
        private static void ObserveClip(AudioClip clip)
        {
            if (clip == null || Plugin.Instance == null)
                return;

            CatalogCollector collector = Plugin.Instance.Catalog;
            if (collector != null)
                collector.Observe(clip);

            SoundReplacementManager manager = Plugin.Instance.Replacements;
            if (manager != null && manager.LogPlays)
                ModLog.Info("играет звук: '" + clip.name + "' (" + clip.length.ToString("0.00") + " c, " + clip.channels + " кан.)");
        }

        internal static class SourcePlayPatch
        {
            // Prefix: re-point the source's clip before the original Play reads it.
            public static bool Prefix(AudioSource __instance)
            {
                // A prefix returning true runs the original Play, and false skips it.
                if (__instance == null)
                    return true;

                AudioClip current = __instance.clip;
                // Observation happens before the mute and replacement checks, so muted and
                // replaced clips still reach the catalog and the play log.
                ObserveClip(current);

                SoundReplacementManager manager = Manager;
                if (manager == null)
                    return true;

                // Mute is checked before the replacement lookup, so mute wins over a configured
                // replacement.
                if (current != null && manager.IsMuted(current.name))
                {
                    ModLog.Debug("звук '" + current.name + "' заглушён (mute)");
                    return false;
                }

                AudioClip replacement;
                if (!manager.TryGet(current, out replacement))
                    return true; // not configured: play untouched

                if (replacement == null)
                    return false; // configured but no usable file: silence beats the wrong sound

                // Spatial mode: play the replacement at the source's position instead of through
                // the game's own source.
                if (manager.ShouldSpatialize(current.name))
                {
                    TrackHost.Play(__instance.transform.position, replacement, manager.Config, current.name);
                    return false;
                }

                // The source keeps the replacement after this call. The helper's guard stops the
                // set_clip postfix from acting on this assignment.
                AudioPatchHelpers.AssignClip(__instance, replacement);
                return true;
            }
        }

        internal static class ClipArgumentPatch
        {
            // Prefix: rewrite the `clip` argument through __args before the original body reads it,
            // so PlayOneShot/PlayClipAtPoint play the replacement instead of the default.
            // __args holds the call's arguments: the static PlayClipAtPoint has its point second.
            public static bool Prefix(AudioSource __instance, AudioClip clip, object[] __args)
            {
                // A null clip passes straight through to the original method.
                if (clip == null)
                    return true;

                ObserveClip(clip);

                SoundReplacementManager manager = Manager;
                if (manager == null)
                    return true;

                if (manager.IsMuted(clip.name))
                {
                    ModLog.Debug("звук '" + clip.name + "' заглушён (mute)");
                    return false;
                }

                AudioClip replacement;
                if (!manager.TryGet(clip, out replacement))
                    return true;

                if (replacement == null)
                    return false;

                if (manager.ShouldSpatialize(clip.name))
                {
                    // Spatial mode: the clip argument is not rewritten; the replacement is started
                    // at the source's position, or at PlayClipAtPoint's point, and the original
                    // call is skipped.
                    TrackHost.Play(
                        __instance != null ? __instance.transform.position : (Vector3)__args[1],
                        replacement,
                        manager.Config,
                        clip.name);
                    return false;
                }

                // Harmony writes __args back over the arguments after the prefix, so the original
                // body sees the replacement put there.
                __args[0] = replacement;
                return true;
            }
        }

        internal static class SetClipPatch
        {
            // Postfix: optional third mechanism — when code caches source.clip and plays later.
            // Only active when the manager's PatchClipSetter is on.
            public static void Postfix(AudioSource __instance, AudioClip value)
            {
                // Clearing a source's clip (value null) is ignored.
                if (__instance == null || value == null)
                    return;

                SoundReplacementManager manager = Manager;
                if (manager == null || !manager.PatchClipSetter)
                    return;

                // Spatial clips are handled at play time, not on assignment.
                if (manager.ShouldSpatialize(value.name))
                    return;

                AudioClip replacement;
                // This uses the assignment-time lookup, not the play-time TryGet.
                if (!manager.TryGetForAssignment(value, out replacement))
                    return;

                // Unlike the play-time patches, a null replacement here leaves the assigned clip
                // as it is, since a setter has nothing to skip.
                if (replacement == null)
                    return;

                AudioPatchHelpers.AssignClip(__instance, replacement);
            }
        }
    }

    /// <summary>
    /// The guard is ThreadStatic, so assignments on different threads do not block each other.
    /// </summary>
    internal static class AudioPatchHelpers
    {
        /// <summary>Guards the re-entrancy risk of patching set_clip while we assign a replacement.</summary>
        [ThreadStatic]
        private static bool _assigning;

        public static void AssignClip(AudioSource source, AudioClip clip)
        {
            if (source == null || clip == null)
                return;
            // A nested call, such as the set_clip postfix firing during this assignment, returns
            // here, which prevents recursion.
            if (_assigning)
                return;

            _assigning = true;
            try
            {
                source.clip = clip;
            }
            catch (Exception ex)
            {
                ModLog.Warn("не удалось подменить клип у AudioSource: " + ex.Message);
            }
            finally
            {
                // Resetting in finally matters: if the setter threw and the flag stayed set, every
                // later assignment on this thread would be skipped.
                _assigning = false;
            }
        }
    }
}
