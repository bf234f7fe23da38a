using System;
using System.Collections.Generic;
using UnityEngine;

namespace RENSAREN.Core
{
    /// <summary>
    /// Data the model importer stores on every character, mob, prop and attachment prefab: the
    /// source .bsr, the skeleton with its bind poses, the animation clips and the action table
    /// that maps (group, action id) to a clip.
    /// </summary>
    public class RensarenModelMetadata : MonoBehaviour
    {
        public string sourceBsr;
        public Transform[] skeletonBones;
        public Matrix4x4[] bindposes;
        /// <summary>Bone an attachment (weapon, wing) is fastened to, with its local rotation.</summary>
        public string attachBone;
        public Quaternion attachLocalRotation = Quaternion.identity;
        /// <summary>Set on chest armour whose mesh covers the upper arms.</summary>
        public bool coversUpperArms;
        public List<AnimationClip> clips = new List<AnimationClip>();
        public List<RensarenActionGroupEntry> actionGroups = new List<RensarenActionGroupEntry>();

        public Transform FindBone(string boneName)
        {
            if (string.IsNullOrEmpty(boneName)) return null;
            if (skeletonBones != null)
                foreach (var b in skeletonBones)
                    if (b != null && string.Equals(b.name, boneName, StringComparison.OrdinalIgnoreCase)) return b;
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (string.Equals(t.name, boneName, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        public AnimationClip FindClip(string clipName)
        {
            if (string.IsNullOrEmpty(clipName) || clips == null) return null;
            foreach (var c in clips)
                if (c != null && string.Equals(c.name, clipName, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        /// <summary>The first clip of the group whose action id matches and whose clip exists.</summary>
        public AnimationClip GetActionClip(string group, int actionId = 0)
        {
            if (actionGroups == null) return null;
            foreach (var g in actionGroups)
            {
                if (g?.actions == null || !string.Equals(g.groupName, group, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var a in g.actions)
                {
                    var clip = a != null && a.actionId == actionId ? FindClip(a.clipName) : null;
                    if (clip != null) return clip;
                }
            }
            return null;
        }
    }

    [Serializable]
    public class RensarenActionGroupEntry
    {
        public string groupName;
        public List<RensarenActionClipEntry> actions = new List<RensarenActionClipEntry>();
    }

    [Serializable]
    public class RensarenActionClipEntry
    {
        public int actionId;
        public string clipName;
        public float walkSpeed;
    }
}
