using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>
    /// Đánh dấu tầng VFX buff: khóa tầng + vai trò (pelvis orbit / force / wall) + instance EFP.
    /// </summary>
    public class RensarenBuffLayerTag : MonoBehaviour
    {
        /// <summary>
        /// Holds the layer key, the role flags and the graph instance of one buff effect layer.
        /// None of these fields is read in this class.
        /// </summary>
        public string layerKey;
        public bool   isPelvisOrbit;
        public bool   isForceGanggi;
        public bool   isWallLayer;
        public float  baseYawDeg;
        public RensarenEfpGraphInstance inst;
    }
}
