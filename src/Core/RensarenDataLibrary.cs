/*
 * Serializable pairs that tie a string key to a sprite, audio clip or prefab, or to a bundle name
 * and asset path, so each can be listed and edited in Unity.
 */
using UnityEngine;

namespace RENSAREN.Core
{
    [System.Serializable]
    public class RensarenSpriteEntry
    {
        public string key;
        public Sprite sprite;
    }

    [System.Serializable]
    public class RensarenAudioEntry
    {
        public string key;
        public AudioClip clip;
    }

    [System.Serializable]
    public class RensarenPrefabEntry
    {
        public string key;
        public GameObject prefab;
    }

    [System.Serializable]
    public class RensarenBundleIndexEntry
    {
        public string key;
        public string bundle;
        public string assetPath;
    }
}
