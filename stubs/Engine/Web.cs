// Stand-in for the Unity engine: UnityEngine.Networking's web requests, only as far as loading
// an audio clip from a local file. A file:// request completes at once when sent: it succeeds when
// the file exists and holds MPEG audio frames, and the clip's length comes from those frames.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        internal UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public string url { get; }

        public DownloadHandler downloadHandler { get; }

        public Result result { get; private set; }

        public string error { get; private set; }

        /// <summary>Reads the file at once; the returned operation is already done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !uri.IsFile)
                Fail(Result.ConnectionError, "Cannot resolve destination host");
            else if (!File.Exists(uri.LocalPath))
                Fail(Result.ConnectionError, "Cannot connect to destination host");
            else
            {
                string problem = downloadHandler?.Receive(File.ReadAllBytes(uri.LocalPath));
                if (problem != null) Fail(Result.DataProcessingError, problem);
                else result = Result.Success;
            }
            operation.progress = 1f;
            operation.isDone = true;
            return operation;
        }

        private void Fail(Result failure, string message)
        {
            result = failure;
            error = message;
        }

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
        }
    }

    public abstract class DownloadHandler
    {
        /// <summary>Takes the downloaded bytes; returns why they can't be used, or null.</summary>
        internal abstract string Receive(byte[] bytes);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType audioType;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            this.audioType = audioType;
        }

        public bool compressed { get; set; }

        public AudioClip audioClip { get; private set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www.downloadHandler is not DownloadHandlerAudioClip handler)
                throw new InvalidOperationException("The request has no DownloadHandlerAudioClip.");
            return handler.audioClip;
        }

        internal override string Receive(byte[] bytes)
        {
            if (audioType != AudioType.MPEG) return "Only MPEG audio can be decoded here.";
            if (!Mp3.Measure(bytes, out int samples, out int channels, out int frequency))
                return "Error: Cannot create FMOD::Sound instance for clip \"\" (FMOD error: Unsupported file or audio format. )";
            audioClip = AudioClip.FromLength("", samples, channels, frequency);
            return null;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }

    /// <summary>Counts an MP3's audio frames from their headers.</summary>
    internal static class Mp3
    {
        // Bitrates in kbit/s by index: MPEG-1 layers I, II, III, then MPEG-2/2.5 layer I, layers II and III.
        private static readonly int[][] Bitrates =
        {
            new[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
        };

        private static readonly int[] SampleRates = { 44100, 48000, 32000 };

        /// <summary>Sums the samples of every frame; false when there is none.</summary>
        internal static bool Measure(byte[] b, out int samples, out int channels, out int frequency)
        {
            samples = channels = frequency = 0;
            int pos = 0;
            int end = b.Length;
            // An ID3v2 tag at the start: 10 bytes of header, a size in four 7-bit bytes, maybe a footer.
            if (end >= 10 && b[0] == 'I' && b[1] == 'D' && b[2] == '3')
                pos = 10 + (b[6] << 21 | b[7] << 14 | b[8] << 7 | b[9]) + ((b[5] & 0x10) != 0 ? 10 : 0);
            // An ID3v1 tag takes the last 128 bytes.
            if (end >= 128 && b[end - 128] == 'T' && b[end - 127] == 'A' && b[end - 126] == 'G') end -= 128;
            bool first = true;
            while (pos + 4 <= end)
            {
                int length = Frame(b, pos, out int frameSamples, out int frameChannels, out int rate);
                if (length == 0 || pos + length > end + 1)
                {
                    pos++;
                    continue;
                }
                // A Xing/Info frame at the start only describes the file; it holds no sound.
                bool info = first && (Holds(b, pos, length, "Xing") || Holds(b, pos, length, "Info"));
                if (frequency == 0)
                {
                    frequency = rate;
                    channels = frameChannels;
                }
                if (!info) samples += frameSamples;
                first = false;
                pos += length;
            }
            return samples > 0;
        }

        /// <summary>The length in bytes of the frame whose header is at pos, or 0 when there is none.</summary>
        private static int Frame(byte[] b, int pos, out int samples, out int channels, out int rate)
        {
            samples = channels = rate = 0;
            if (b[pos] != 0xFF || (b[pos + 1] & 0xE0) != 0xE0) return 0;
            int version = (b[pos + 1] >> 3) & 3;        // 0: MPEG-2.5, 2: MPEG-2, 3: MPEG-1
            int layer = 4 - ((b[pos + 1] >> 1) & 3);    // 1, 2 or 3 (4 is reserved)
            int bitrateIndex = b[pos + 2] >> 4;
            int rateIndex = (b[pos + 2] >> 2) & 3;
            if (version == 1 || layer == 4 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3) return 0;
            int padding = (b[pos + 2] >> 1) & 1;
            bool mpeg1 = version == 3;
            int bitrate = 1000 * Bitrates[mpeg1 ? layer - 1 : (layer == 1 ? 3 : 4)][bitrateIndex];
            rate = SampleRates[rateIndex] / (mpeg1 ? 1 : version == 2 ? 2 : 4);
            channels = (b[pos + 3] >> 6) == 3 ? 1 : 2;
            samples = layer == 1 ? 384 : layer == 3 && !mpeg1 ? 576 : 1152;
            if (layer == 1) return (12 * bitrate / rate + padding) * 4;
            return samples / 8 * bitrate / rate + padding;
        }

        private static bool Holds(byte[] b, int pos, int length, string tag)
        {
            for (int i = pos + 4; i + tag.Length <= pos + Math.Min(length, 48); i++)
            {
                int k = 0;
                while (k < tag.Length && b[i + k] == tag[k]) k++;
                if (k == tag.Length) return true;
            }
            return false;
        }
    }
}
