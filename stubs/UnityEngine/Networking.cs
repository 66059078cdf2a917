// Stand-in for Unity's web requests, for file:// URIs only: the file is read and decoded when the
// request is sent, and the outcome is published on a later frame, as a real request would finish.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly DownloadHandler _downloadHandler;
        private UnityWebRequestAsyncOperation _operation;
        private Result _outcome;
        private string _error;
        private bool _disposed;

        internal UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            _downloadHandler = downloadHandler;
            if (downloadHandler != null) downloadHandler.request = this;
        }

        public string url { get; }
        public bool isDone => _operation != null && _operation.isDone;
        public Result result => isDone ? _outcome : Result.InProgress;
        public string error => isDone ? _error : null;

        public DownloadHandler downloadHandler
        {
            get
            {
                if (_disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
                return _downloadHandler;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            Fetch();
            _operation = new UnityWebRequestAsyncOperation(this, Time.frameCount);
            return _operation;
        }

        private void Fetch()
        {
            byte[] data;
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !uri.IsFile)
                    throw new IOException("only file:// URIs can be read here");
                data = File.ReadAllBytes(uri.LocalPath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _outcome = Result.ConnectionError;
                _error = "cannot read " + url + ": " + e.Message;
                return;
            }
            string failure = _downloadHandler?.Receive(data);
            _outcome = failure == null ? Result.Success : Result.DataProcessingError;
            _error = failure;
        }

        public void Dispose() => _disposed = true;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly int _sentFrame;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request, int sentFrame)
        {
            webRequest = request;
            _sentFrame = sentFrame;
        }

        public UnityWebRequest webRequest { get; }
        /// <summary>
        /// The request always counts as done on the first frame after SendWebRequest, whatever the
        /// file size; in Unity, completion depends on the transfer.
        /// </summary>
        public override bool isDone => Time.frameCount > _sentFrame;
    }

    public class DownloadHandler
    {
        internal UnityWebRequest request;

        /// <summary>Takes the fetched bytes; returns why they could not be processed, or null.</summary>
        internal virtual string Receive(byte[] data) => null;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType _audioType;
        private AudioClip _clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType) => _audioType = audioType;

        public bool compressed { get; set; }

        /// <summary>Null until the request is done, and after a failed one.</summary>
        public AudioClip audioClip => request != null && request.isDone ? _clip : null;

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;

        internal override string Receive(byte[] data)
        {
            // Only Ogg Vorbis is decoded in this stub; any other audio type fails, while Unity
            // also decodes formats such as WAV and MP3.
            if (_audioType != AudioType.OGGVORBIS)
                return "Cannot decode the data as " + _audioType + " audio.";
            _clip = AudioClip.DecodeOggVorbis(data, out string error);
            if (_clip != null) _clip.name = System.IO.Path.GetFileNameWithoutExtension(new Uri(request.url).LocalPath);
            return error;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}
