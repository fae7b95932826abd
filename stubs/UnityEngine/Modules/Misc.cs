// Stand-in for UnityEngine.Networking, UnityEngine.Assertions, UnityEngine.UIElements and UnityEngine.Pool (Unity modules the game imports): no network; the rest only as far as the game names them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public string text { get; internal set; } = string.Empty;

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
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

        public Result result { get; private set; } = Result.InProgress;
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.ConnectionError;
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            operation.Complete();
            return operation;
        }

        public void Dispose()
        {
            downloadHandler?.Dispose();
        }
    }
}

// The game imports the namespaces below but calls none of their members: each keeps one type so the imports resolve.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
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
    }
}
