// Plain stand-in for the Unity engine (not the real thing): web requests for local files only, decoding WAV and MP3 audio into clips.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NLayer;

namespace UnityEngine.Networking
{
    /// <summary>What SendWebRequest yields; the request is already done when it is returned.</summary>
    public class UnityWebRequestAsyncOperation : YieldInstruction { }

    /// <summary>Receives a request's data.</summary>
    public class DownloadHandler : IDisposable
    {
        internal virtual void Receive(byte[] data, string name) { }
        public void Dispose() { }
    }

    /// <summary>Decodes the received bytes into an AudioClip (PCM WAV or MPEG audio).</summary>
    public class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType _type;

        public AudioClip audioClip { get; private set; }

        public DownloadHandlerAudioClip(string url, AudioType audioType) { _type = audioType; }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        internal override void Receive(byte[] data, string name)
        {
            // Any audio type other than WAV and MPEG throws here, while Unity's handler also
            // decodes types such as Ogg Vorbis and AIFF.
            if (_type == AudioType.WAV) audioClip = Wav(data, name);
            else if (_type == AudioType.MPEG) audioClip = Mpeg(data, name);
            else throw new NotSupportedException("audio type " + _type + " is not decoded by this stand-in");
        }

        /// <summary>16-bit PCM from the fmt and data chunks.</summary>
        static AudioClip Wav(byte[] b, string name)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") throw new InvalidDataException("not a WAV file");
            int channels = 0, rate = 0, bits = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ") { channels = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                else if (id == "data")
                {
                    if (bits != 16 || channels <= 0) throw new InvalidDataException("only 16-bit PCM WAV is read");
                    int n = Math.Min(size, b.Length - p - 8) / 2;
                    var s = new float[n - n % channels];
                    for (int i = 0; i < s.Length; i++) s[i] = BitConverter.ToInt16(b, p + 8 + i * 2) / 32768f;
                    return Clip(name, s, channels, rate);
                }
                p += 8 + size + (size & 1);
            }
            throw new InvalidDataException("WAV file without data");
        }

        /// <summary>Every MPEG frame decoded with NLayer.</summary>
        static AudioClip Mpeg(byte[] b, string name)
        {
            using var mp = new MpegFile(new MemoryStream(b));
            var all = new List<float>();
            var buf = new float[8192];
            for (int n; (n = mp.ReadSamples(buf, 0, buf.Length)) > 0;)
                for (int i = 0; i < n; i++) all.Add(buf[i]);
            if (all.Count == 0) throw new InvalidDataException("no MPEG audio frames");
            return Clip(name, all.ToArray(), mp.Channels, mp.SampleRate);
        }

        static AudioClip Clip(string name, float[] s, int channels, int rate)
        {
            var c = AudioClip.Create(name, s.Length / channels, channels, rate, false);
            c.SetData(s, 0);
            return c;
        }
    }

    /// <summary>A request for a local file (a file:// uri or a plain path); anything else fails to connect.</summary>
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Has no ProtocolError, which Unity's Result declares as 3, so an HTTP error response can
        /// never be reported by this stub.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError = 4 }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url) { this.url = url; }

        /// <summary>Reads and decodes at once; the yielded operation is already done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = url;
            if (Uri.TryCreate(url, UriKind.Absolute, out var u)) path = u.IsFile ? u.LocalPath : null;
            // Any address that is not a local file, http and https included, ends as
            // ConnectionError here, while Unity's UnityWebRequest fetches it over the network.
            if (path == null || !File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            else
            {
                try
                {
                    downloadHandler?.Receive(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));
                    result = Result.Success;
                }
                catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            }
            // The operation is already finished when it is returned, whereas in Unity it usually
            // completes on a later frame.
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
