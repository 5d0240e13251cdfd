/*
 * Builds one mono, one-second 440 Hz clip for each command-line name, each on its own source
 * placed 5 units apart along x. It then adds Plugin to a GameObject, and the plugin's Awake runs
 * inside AddComponent, so the plugin is loaded before any clip plays. Each clip is played four
 * ways, including through a source created after the plugin loaded. Four half-second frames then
 * let delayed destroys and Update run, and destroying the manager unloads the plugin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SoundReplacer;

namespace SoundReplacer.Example
{
    /// <summary>
    /// Делает то, что делают игра и загрузчик: создаёт клипы игры (тон 1 c, моно) с источниками,
    /// загружает плагин, проигрывает каждый клип всеми способами, крутит несколько кадров и выгружает плагин.
    /// Папка мода — папка этой программы, рядом с SoundReplacer.dll.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("использование: dotnet run --project example -- <имя клипа> [<имя клипа> ...]");
                return 1;
            }

            var sources = new List<AudioSource>();
            for (int i = 0; i < args.Length; i++)
            {
                AudioClip clip = AudioClip.Create(args[i], 44100, 1, 44100, false);
                float[] tone = new float[44100];
                for (int n = 0; n < tone.Length; n++)
                    tone[n] = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * n / 44100.0);
                clip.SetData(tone, 0);
                GameObject owner = new GameObject("game source " + args[i]);
                owner.transform.position = new Vector3(i * 5f, 0f, 0f);
                AudioSource source = owner.AddComponent<AudioSource>();
                source.clip = clip;
                sources.Add(source);
            }

            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<Plugin>();

            foreach (AudioSource source in sources)
            {
                AudioClip clip = source.clip;
                source.Play();
                source.PlayOneShot(clip);
                AudioSource.PlayClipAtPoint(clip, source.transform.position);
                AudioSource other = new GameObject("late source " + clip.name).AddComponent<AudioSource>();
                other.clip = clip;
                other.Play();
            }

            // Four frames of 0.5 s move the clock to 0.5, 1.0, 1.5 and 2.0 s. Objects scheduled to
            // go after a 1 s clip's length are therefore destroyed in the second frame, before the
            // plugin is unloaded.
            for (int frame = 0; frame < 4; frame++)
                UnityEngine.Object.RunFrame(0.5f);

            // Destroying the manager destroys its Plugin component, which runs Plugin.OnDestroy.
            UnityEngine.Object.Destroy(manager);
            return 0;
        }
    }
}
