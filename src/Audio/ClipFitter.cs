using System;
using UnityEngine;
using SoundReplacer.Logging;

namespace SoundReplacer.Audio
{
    /// <summary>
    /// Makes a custom clip sit inside the rhythm of the clip it replaces:
    /// it can be cut to the original's length, scaled to the original's peak volume, squashed to the
    /// original's channel count, and given a fade-out.
    ///
    /// Everything here works on the decoded float data of the custom clip, builds a NEW
    /// clip and hands it to the rest of the pipeline. Any failure falls back to the unfitted clip —
    /// a sound that plays too long is still better than silence.
    /// </summary>
    internal static class ClipFitter
    {
        /// <summary>Peaks below this are noise to normalise against and are ignored (a silent clip has
        /// no meaningful "volume"), so the gain is capped instead of becoming enormous.</summary>
        private const float PeakFloor = 0.0001f;

        /// <summary>Don't bother rebuilding the clip when the needed gain is this close to 1 — the
        /// round trip through float[] costs a copy.</summary>
        private const float GainTolerance = 0.02f;

        /// <summary>
        /// Build a fitted clip from <paramref name="custom"/> aimed at the slot
        /// <paramref name="original"/> plays in. Returns null when there is nothing to fit
        /// or when fitting fails; the caller then keeps the unfitted clip.
        /// </summary>
        public static AudioClip Fit(AudioClip original, AudioClip custom,
                                    bool matchLength, bool matchVolume, bool matchChannels,
                                    double fadeOutSeconds)
        {
            // A null return always means the caller keeps the unfitted clip.
            if (original == null || custom == null)
                return null;

            try
            {
                int srcChannels = custom.channels;
                int totalSamples = custom.samples;
                if (totalSamples <= 0 || srcChannels <= 0)
                    return null;

                // Only stereo is folded to mono. A mono custom clip for a stereo original keeps
                // one channel.
                bool wantMono = matchChannels && original.channels == 1 && srcChannels == 2;

                // ---- how long the result should be (in source frames) --------------------------

                int frameCount = totalSamples;
                bool trimmed = false;
                // A clip at most 10 ms longer than the original is left untrimmed.
                if (matchLength && original.length > 0f && custom.length > original.length + 0.01f)
                {
                    // Floor, not round: a clip that is 20 ms too long is still clearly "too long",
                    // and rounding up could leave us trimming too little.
                    int wanted = (int)Math.Floor(original.length * custom.frequency);
                    // Frames are counted at the custom clip's rate. For example, a 1.5 s original
                    // with a 44100 Hz custom clip gives 66150 frames.
                    if (wanted > 0 && wanted < totalSamples)
                    {
                        frameCount = wanted;
                        trimmed = true;
                    }
                }

                // ---- pull the decoded data of the custom clip ----------------------------------

                float[] src = new float[custom.samples * srcChannels];
                if (!custom.GetData(src, 0))
                {
                    ModLog.Warn(
                        "подгонка '" + original.name + "': Unity не отдал сэмплы файла, оставляю как есть");
                    return null;
                }

                float sourcePeak = Peak(src, src.Length);

                // ---- gain: match the original's loudest sample ---------------------------------

                float gain = 1f;
                bool normalized = false;
                if (matchVolume && sourcePeak > PeakFloor)
                {
                    float targetPeak = TryPeak(original);
                    if (targetPeak > PeakFloor)
                    {
                        // For example, a target peak of 0.5 and a source peak of 0.25 give a gain
                        // of 2. A gain of 1.015 is within tolerance and is reset to 1.
                        gain = targetPeak / sourcePeak;
                        if (Math.Abs(gain - 1f) > GainTolerance)
                            normalized = true;
                        else
                            gain = 1f;
                    }
                }

                // Returning here allocates no new clip when no adjustment is needed.
                if (!trimmed && !wantMono && !normalized && fadeOutSeconds <= 0)
                    return null; // nothing to change

                // ---- render the fitted frames --------------------------------------------------

                int outChannels = wantMono ? 1 : srcChannels;
                float[] dst = new float[frameCount * outChannels];

                if (wantMono)
                {
                    // An averaged stereo sum.
                    for (int i = 0; i < frameCount; i++)
                        dst[i] = (src[i * 2] + src[i * 2 + 1]) * 0.5f;
                }
                else
                {
                    // Copying only dst.Length samples is where trimming takes effect.
                    Array.Copy(src, 0, dst, 0, dst.Length);
                }

                if (normalized)
                {
                    for (int i = 0; i < dst.Length; i++)
                        dst[i] = Mathf.Clamp(dst[i] * gain, -1f, 1f);
                }

                // ---- fade-out over the trailing frames, after all the scaling ------------------

                int fadeFrames = 0;
                if (fadeOutSeconds > 0)
                {
                    // For example, 0.25 s at 44100 Hz gives 11025 frames. A fade longer than the
                    // clip fades the whole clip.
                    fadeFrames = (int)Math.Round(fadeOutSeconds * custom.frequency);
                    if (fadeFrames > frameCount)
                        fadeFrames = frameCount;
                    if (fadeFrames > 0)
                    {
                        for (int i = 0; i < fadeFrames; i++)
                        {
                            // factor: just below 1 at the first faded frame, 0 at the very last one
                            float factor = 1f - (float)(i + 1) / fadeFrames;
                            // This is the index of the first channel sample of the faded frame.
                            int from = (frameCount - fadeFrames + i) * outChannels;
                            for (int c = 0; c < outChannels; c++)
                                dst[from + c] *= factor;
                        }
                    }
                }

                // ---- build the clip ------------------------------------------------------------

                AudioClip fitted = AudioClip.Create(
                    custom.name + "_fit", frameCount, outChannels, custom.frequency, false);
                if (!fitted.SetData(dst, 0))
                {
                    // The unused clip is destroyed so that a failed fit does not leave it
                    // allocated.
                    UnityEngine.Object.Destroy(fitted);
                    ModLog.Warn(
                        "подгонка '" + original.name + "': SetData не сработал, оставляю оригинальный файл");
                    return null;
                }

                // The reported peak is sourcePeak * gain. It is computed, not measured again from
                // dst.
                ModLog.Info(
                    $"подгонка '{original.name}': длина {custom.length:0.00} c -> {(float)frameCount / custom.frequency:0.00} c" +
                    (trimmed ? " (обрезано)" : string.Empty) +
                    $", громкость пик {sourcePeak:0.000} -> {(normalized ? sourcePeak * gain : sourcePeak):0.000}" +
                    (normalized ? " (нормализовано)" : string.Empty) +
                    $", каналы {srcChannels} -> {outChannels}" +
                    (fadeFrames > 0 ? $", затухание {fadeOutSeconds:0.0} c" : string.Empty));

                return fitted;
            }
            catch (Exception ex)
            {
                ModLog.Warn(
                    "подгонка '" + (original != null ? original.name : "?") + "' не удалась: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Any failure returns 0, which is below PeakFloor, so normalisation is skipped instead of
        /// the whole fit failing.
        /// </summary>
        private static float TryPeak(AudioClip clip)
        {
            try
            {
                int count = clip.samples * clip.channels;
                if (count <= 0)
                    return 0f;
                float[] data = new float[count];
                if (!clip.GetData(data, 0))
                    return 0f;
                return Peak(data, data.Length);
            }
            catch (Exception ex)
            {
                ModLog.Debug("пик оригинала '" + clip.name + "' недоступен: " + ex.Message);
                return 0f;
            }
        }

        private static float Peak(float[] data, int count)
        {
            float peak = 0f;
            for (int i = 0; i < count; i++)
            {
                float v = data[i] < 0f ? -data[i] : data[i];
                if (v > peak)
                    peak = v;
            }
            return peak;
        }
    }
}
