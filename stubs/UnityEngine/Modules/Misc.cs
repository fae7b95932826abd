// Stand-in for UnityEngine.Networking, UnityEngine.Assertions, UnityEngine.UIElements and UnityEngine.Pool (Unity modules the game imports): no network; the rest only as far as the game names them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public string text { get; internal set; } = string.Empty;
        public byte[] data => System.Text.Encoding.UTF8.GetBytes(text);

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    // There is no network: every request completes at once with a connection error.
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => result != Result.InProgress;
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.ConnectionError;
            error = "Cannot connect to destination host";
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation { webRequest = this };
            operation.Complete();
            return operation;
        }

        public void Abort()
        {
        }

        public void Dispose()
        {
            downloadHandler?.Dispose();
        }
    }
}

namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static void IsTrue(bool condition)
        {
            IsTrue(condition, null);
        }

        public static void IsTrue(bool condition, string message)
        {
            if (!condition)
            {
                Debug.LogError("Assertion failed. " + message);
            }
        }
    }
}

namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
    }
}

namespace UnityEngine.Pool
{
    public static class ListPool<T>
    {
        private static readonly Stack<List<T>> Free = new Stack<List<T>>();

        public static List<T> Get() => Free.Count > 0 ? Free.Pop() : new List<T>();

        public static void Release(List<T> toRelease)
        {
            toRelease.Clear();
            Free.Push(toRelease);
        }
    }
}
