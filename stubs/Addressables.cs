// Stand-in for Unity's Addressables: a catalogue of loaded assets by key, loaded at once.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public object RuntimeKey { get; }
        public AssetReference(object key) { RuntimeKey = key; }
    }

    public static class Addressables
    {
        internal static readonly Dictionary<object, Object> Catalog = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            // The handle comes back already finished, unlike Unity's Addressables, which loads in
            // the background until it completes or WaitForCompletion is called.
            return Catalog.TryGetValue(key, out Object o) && o is T t
                ? new AsyncOperationHandle<T>(t, AsyncOperationStatus.Succeeded, null)
                : new AsyncOperationHandle<T>(null, AsyncOperationStatus.Failed, new Exception("no asset under key " + key));
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        public AsyncOperationStatus Status { get; }
        public Exception OperationException { get; }
        public AsyncOperationHandle(T result, AsyncOperationStatus status, Exception error) { this.result = result; Status = status; OperationException = error; }
        public T WaitForCompletion() { return result; }
    }
}
