using System;
using UnityEngine;

namespace RENSAREN.Core
{
    /// <summary>One point on a scripted cutscene camera path.</summary>
    [Serializable]
    public struct RensarenCameraKeyframe
    {
        /// <summary>
        /// Angles are radians but field of view is degrees, so convert fovDeg before mixing it with
        /// pitch, yaw or roll.
        /// </summary>
        public float timeSec;
        public Vector3 worldPos;
        public float pitchRad;
        public float yawRad;
        public float rollRad;
        public float fovDeg;
        public float boomDist;
    }
}
