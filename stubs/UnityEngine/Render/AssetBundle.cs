// Stand-in for the Unity engine: AssetBundle and its requests. The stand-in reads no bundle
// archives, so loading a bundle fails as Unity does for a file that is absent or unreadable: the
// bundle is null (an async request finishes with a null bundle), and a recompress finishes
// unsuccessfully.
using System.IO;

namespace UnityEngine
{
    public struct BuildCompression
    {
        public static readonly BuildCompression LZ4Runtime = new BuildCompression();
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public sealed class AssetBundleRequest : ResourceRequest
    {
    }

    public sealed class AssetBundleRecompressOperation : AsyncOperation
    {
        public bool success { get; internal set; }
    }

    public sealed class AssetBundleManifest : Object
    {
        public string[] GetAllDependencies(string assetBundleName) => new string[0];
    }

    public sealed class AssetBundle : Object
    {
        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            Debug.LogError(File.Exists(path)
                ? "Unable to read header from archive file: " + path
                : "Unable to open archive file: " + path);
            return null;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) =>
            new AssetBundleCreateRequest { assetBundle = LoadFromFile(path), m_IsDone = true };

        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputBundlePath, string outputBundlePath, BuildCompression method, uint expectedCRC = 0, ThreadPriority priority = ThreadPriority.Low) =>
            new AssetBundleRecompressOperation
            {
                success = false,
                m_IsDone = true,
            };

        public T LoadAsset<T>(string name) where T : Object => null;
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest { m_IsDone = true };
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }
}
