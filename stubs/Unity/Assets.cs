// Stand-in for UnityEngine.AddressableAssets and AssetBundle. Addressables answers from a catalog that the
// game stand-in fills (Addressables.Catalog); unknown keys give null. An AssetBundle here is a text list of
// asset names, one a line; LoadAsset gives a blank GameObject prefab of a listed name, null otherwise.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly HashSet<string> names = new HashSet<string>();
        private readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            string text = Encoding.UTF8.GetString(binary);
            var bundle = new AssetBundle { name = "bundle" };
            foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
                bundle.names.Add(line);
            return bundle.names.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (typeof(T) != typeof(GameObject) || !names.Contains(name)) return null;
            if (!loaded.TryGetValue(name, out var go))
                using (World.PrefabScope()) loaded[name] = go = new GameObject(name);
            return go as T;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>The game's content by address; the game stand-in fills it.</summary>
        public static readonly Dictionary<string, Func<Object>> Catalog = new Dictionary<string, Func<Object>>();
        private static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            string k = key as string ?? "";
            if (!cache.TryGetValue(k, out var asset) && Catalog.TryGetValue(k, out var make))
                cache[k] = asset = make();
            return new AsyncOperationHandle<T>(asset as T);
        }
    }

    public class AssetReference
    {
        private readonly string guid;
        public AssetReference(string guid) { this.guid = guid ?? ""; }
        public object RuntimeKey => guid;
        public bool RuntimeKeyIsValid() => guid.Length > 0;
    }

    public class AssetReferenceT<T> : AssetReference where T : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;
        internal AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
        public T Result => result;
    }
}
