// Stand-in for Unity's UnityEngine.Networking audio download API: the engine cannot run here. A
// request for a local file URI decodes the file with NVorbis when the request is sent.
using System;
using NVorbis;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        OGGVORBIS = 14
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        internal UnityWebRequest(string uri, AudioType audioType)
        {
            Uri = uri;
            AudioType = audioType;
        }

        internal string Uri { get; private set; }
        internal AudioType AudioType { get; private set; }
        internal AudioClip Content { get; private set; }

        public Result result { get; private set; }
        public string error { get; private set; }

        public bool isDone
        {
            get { return result != Result.InProgress; }
        }

        /// <summary>
        /// In Unity the request runs in the background and isDone turns true on a later frame; this
        /// stub decodes the whole file within this call, so the returned operation is already done.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path;
            try
            {
                path = new System.Uri(Uri).LocalPath;
            }
            catch (UriFormatException ex)
            {
                return Fail(Result.ConnectionError, ex.Message);
            }
            if (!System.IO.File.Exists(path))
                return Fail(Result.ConnectionError, "Cannot connect to destination host");
            // Unity can also decode WAV and other formats; here any type other than OGGVORBIS
            // fails with DataProcessingError.
            if (AudioType != AudioType.OGGVORBIS)
                return Fail(Result.DataProcessingError, "Unsupported audio type");
            try
            {
                using (VorbisReader reader = new VorbisReader(path))
                {
                    float[] data = new float[reader.TotalSamples * reader.Channels];
                    int read = 0;
                    int count;
                    while (read < data.Length && (count = reader.ReadSamples(data, read, data.Length - read)) > 0)
                        read += count;
                    AudioClip clip = AudioClip.Create(string.Empty, read / reader.Channels, reader.Channels, reader.SampleRate, false);
                    clip.SetData(data, 0);
                    Content = clip;
                }
            }
            catch (Exception ex)
            {
                return Fail(Result.DataProcessingError, "cannot decode the Ogg Vorbis data: " + ex.Message);
            }
            result = Result.Success;
            return new UnityWebRequestAsyncOperation(this);
        }

        private UnityWebRequestAsyncOperation Fail(Result failure, string message)
        {
            result = failure;
            error = message;
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Dispose()
        {
        }
    }

    public sealed class UnityWebRequestAsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; private set; }

        public bool isDone
        {
            get { return webRequest.isDone; }
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, audioType);
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            return www.Content;
        }
    }
}
