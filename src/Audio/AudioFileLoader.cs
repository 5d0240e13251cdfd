using System;
using System.IO;
using UnityEngine;
using SoundReplacer.Logging;

namespace SoundReplacer.Audio
{
    /// <summary>
    /// Takes a file chosen by the user and turns it into something
    /// the game will accept as an AudioClip.
    /// </summary>
    public static class AudioFileLoader
    {
        /// <summary>Longest custom sound we are willing to decode.</summary>
        public const int MaxDurationSeconds = 120;

        /// <summary>Refuse to read a file that is obviously out of scope before we even try.</summary>
        public const long MaxFileBytes = 200L * 1024L * 1024L;

        /// <summary>
        /// Only the extension is checked, case-insensitively, so ".WAV" passes and a path with no
        /// extension returns false. The file's contents are not read here.
        /// </summary>
        public static bool IsSupportedExtension(string path)
        {
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext))
                return false;
            ext = ext.ToLowerInvariant();
            return ext == ".wav" || ext == ".ogg";
        }

        /// <summary>
        /// Parse a RIFF/WAVE file and build a Unity AudioClip from it.
        /// Only PCM 8/16/24/32-bit and IEEE-float 32-bit are supported — that covers every file a sane
        /// user has, and it is a deliberate restriction: a tracker/4-bit/µ-law file would make
        /// this an unbounded decoder.
        ///
        /// Every rejection carries a human-readable reason, because the mod logs that reason instead of
        /// silently playing the wrong sound.
        /// </summary>
        public static AudioClip LoadWav(string path)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists)
                throw new InvalidDataException("файл не найден");
            // This check uses the file's metadata, so an oversized file is rejected before any of
            // it is loaded into memory.
            if (info.Length > MaxFileBytes)
                throw new InvalidDataException("файл больше 200 МБ");

            byte[] bytes = File.ReadAllBytes(path);
            // A WAV file's canonical header is 44 bytes. This minimum also guarantees that the
            // signature reads below, up to index 11, stay inside the array.
            if (bytes.Length < 44)
                throw new InvalidDataException("файл короче 44 байт — это не WAV");

            if (bytes[0] != 0x52 || bytes[1] != 0x49 || bytes[2] != 0x46 || bytes[3] != 0x46) // "RIFF"
                throw new InvalidDataException("нет сигнатуры RIFF");
            if (bytes[8] != 0x57 || bytes[9] != 0x41 || bytes[10] != 0x56 || bytes[11] != 0x45) // "WAVE"
                throw new InvalidDataException("нет сигнатуры WAVE");

            // Walk the chunk list instead of assuming the canonical 44-byte header: real tools (ffmpeg,
            // Audacity, game exporters) routinely emit LIST/JUNK/bext chunks before `data`.
            int audioFormat = 0;
            int channels = 0;
            int sampleRate = 0;
            int bitsPerSample = 0;
            int dataOffset = -1;
            int dataLength = 0;

            int pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
                // The size is read as a signed Int32, so a declared size of 2^31 or more comes out
                // negative and ends the walk at the next check.
                int size = BitConverter.ToInt32(bytes, pos + 4);
                int payload = pos + 8;
                if (size < 0 || payload > bytes.Length)
                    break;

                if (id == "fmt ")
                {
                    // The fields read below reach offset 15 of the payload, which is why the chunk
                    // needs at least 16 bytes.
                    if (size < 16 || payload + 16 > bytes.Length)
                        throw new InvalidDataException("некорректный fmt-чанк");
                    audioFormat = BitConverter.ToUInt16(bytes, payload);
                    channels = BitConverter.ToUInt16(bytes, payload + 2);
                    sampleRate = (int)BitConverter.ToUInt32(bytes, payload + 4);
                    bitsPerSample = BitConverter.ToUInt16(bytes, payload + 14);

                    // WAVE_FORMAT_EXTENSIBLE (0xFFFE): the real codec is in the first word of the
                    // SubFormat GUID, which starts at offset 24 inside the chunk.
                    if (audioFormat == 0xFFFE && size >= 40 && payload + 26 <= bytes.Length)
                        audioFormat = BitConverter.ToUInt16(bytes, payload + 24);
                }
                else if (id == "data")
                {
                    dataOffset = payload;
                    // The length is capped to the bytes actually present, so a truncated file
                    // still decodes the samples it contains.
                    dataLength = Math.Min(size, bytes.Length - payload);
                }

                // Chunks are 2-byte aligned: an odd-sized chunk is followed by a pad byte. Without this
                // the next iteration reads garbage and silently drops whatever chunks come afterwards.
                long next = (long)payload + size + (size & 1);
                if (next <= pos)
                    break; // the walk must always move forward
                // Clamping to bytes.Length ends the loop, because pos + 8 then exceeds the length.
                pos = (int)Math.Min(next, bytes.Length);
            }

            bool pcm = audioFormat == 1;   // PCM
            bool floatPcm = audioFormat == 3; // IEEE float
            if (!pcm && !floatPcm)
                throw new InvalidDataException("поддерживается только PCM или IEEE-float WAV (format=" + audioFormat + ")");

            if (channels < 1 || channels > 2)
                throw new InvalidDataException("поддерживается 1 или 2 канала, найдено " + channels);
            if (sampleRate < 4000 || sampleRate > 192000)
                throw new InvalidDataException("неподдерживаемая частота дискретизации: " + sampleRate + " Гц");
            if (bitsPerSample != 8 && bitsPerSample != 16 && bitsPerSample != 24 && bitsPerSample != 32)
                throw new InvalidDataException("неподдерживаемая разрядность: " + bitsPerSample + " бит");
            if (floatPcm && bitsPerSample != 32)
                throw new InvalidDataException("IEEE-float WAV поддерживается только с 32 битами");
            if (dataOffset < 0 || dataLength <= 0)
                throw new InvalidDataException("в файле нет data-чанка со звуком");

            int bytesPerSample = bitsPerSample / 8;
            int frameSize = bytesPerSample * channels;
            // Any partial trailing frame is dropped. For example, 16-bit stereo has a 4-byte
            // frame, so a 10-byte data chunk gives 2 frames.
            int frameCount = dataLength / frameSize;
            if (frameCount <= 0)
                throw new InvalidDataException("в файле нет сэмплов");
            // At 44100 Hz the limit is 5,292,000 frames. Even 192000 * 120 still fits in an int.
            if (frameCount > sampleRate * MaxDurationSeconds)
                throw new InvalidDataException("звук длиннее " + MaxDurationSeconds + " секунд");

            float[] samples = new float[frameCount * channels];
            int src = dataOffset;
            // Samples stay interleaved (L, R, L, R), which is the layout SetData expects.
            for (int i = 0; i < samples.Length; i++, src += bytesPerSample)
            {
                if (floatPcm)
                {
                    // Float data can exceed [-1, 1], so it is clamped. The integer formats below
                    // cannot exceed that range.
                    samples[i] = Clamp(BitConverter.ToSingle(bytes, src));
                    continue;
                }

                switch (bitsPerSample)
                {
                    case 8:
                        // 8-bit WAV is unsigned, with 128 as silence: 0 maps to -1 and 255 maps to
                        // about 0.992.
                        samples[i] = (bytes[src] - 128) / 128f;
                        break;
                    case 16:
                        // 16-bit WAV is signed: -32768 maps to -1 and 32767 maps to about 0.99997.
                        samples[i] = BitConverter.ToInt16(bytes, src) / 32768f;
                        break;
                    case 24:
                    {
                        // The three little-endian bytes fill the low 24 bits, and bit 23 carries
                        // the sign.
                        int v = bytes[src] | (bytes[src + 1] << 8) | (bytes[src + 2] << 16);
                        if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000); // sign-extend
                        samples[i] = v / 8388608f;
                        break;
                    }
                    default: // 32-bit integer PCM
                        samples[i] = BitConverter.ToInt32(bytes, src) / 2147483648f;
                        break;
                }
            }

            string name = Path.GetFileNameWithoutExtension(path);
            // The final false makes a non-streamed clip, whose data is supplied in full by
            // SetData.
            AudioClip clip = AudioClip.Create(name, frameCount, channels, sampleRate, false);
            if (clip == null)
                throw new InvalidDataException("Unity не смог создать AudioClip (возможно, закончилась память)");
            if (!clip.SetData(samples, 0))
                throw new InvalidDataException("Unity не принял аудиоданные (SetData вернул false)");

            return clip;
        }

        private static float Clamp(float value)
        {
            if (value > 1f) return 1f;
            if (value < -1f) return -1f;
            return value;
        }

        internal static void LogFailure(string originalName, string file, string reason)
        {
            ModLog.Warn($"звук '{originalName}' не заменён: {reason} (файл: {file})");
        }
    }
}
