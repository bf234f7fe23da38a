/*
 * Holds the per-character state of the assembler: body renderers, avatar and berserk effect lists,
 * weapon grip and hand-bone data, animation state, cached shader property IDs, and a table that
 * maps weapon model paths to a grip centre and radius. ClearAll tears the character down by
 * cleaning up runtime assets, clearing slot, weapon and bone references, destroying the character
 * root and resetting animation and status fields, so a new character can be assembled from
 * scratch. A nested follower component pins an object to a bone position with world-up
 * orientation. RensarenEquipGlowRig spawns glint quads under an item root in Configure and
 * animates them every LateUpdate, orbiting a shield's centre or lapping along a weapon, then
 * destroys its materials in OnDestroy.
 */
using System.Collections.Generic;
using RENSAREN.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace RENSAREN.Core
{
    public partial class RensarenCharacterAssembler : MonoBehaviour
    {
        // Body mesh renderers (one per model part)
        readonly List<(SkinnedMeshRenderer smr, Mesh mesh, Material[] mats)> _bodyRenderers
            = new List<(SkinnedMeshRenderer, Mesh, Material[])>();

        // Avatar wear state
        string _avatarWingClipName = "";
        readonly List<GameObject> _nasrunLoopEfxs = new List<GameObject>();
        readonly List<GameObject> _nasrunRunEfxs  = new List<GameObject>();
        readonly List<GameObject> _berserkLoopEfxs = new List<GameObject>();
        readonly List<GameObject> _berserkAuraShells = new List<GameObject>();
        int _activeBerserkHwanLevel = -1;
        /// <summary>
        /// Keyed by material instance, so each material's pre-berserk look is stored at most once
        /// and can be looked up when it is restored.
        /// </summary>
        readonly Dictionary<Material, OrigMatVisual> _berserkOrigMats =
            new Dictionary<Material, OrigMatVisual>();
        float _curBodyScaleMult = 1f;
        Vector3 _baseBodyScale = Vector3.one;

        // ── Weapon ─────────────────────────────────────────────────────────
        float _rWeaponRadius = 0.14f;
        /// <summary>
        /// Both radii default to 0.14, the same value TryGetWeaponGripSpec reports when no spec
        /// matches and the value ClearAll restores.
        /// </summary>
        float _lWeaponRadius = 0.14f;

        // ── Weapon transform state ─────────────────────────────────────────
        Quaternion _mainWeaponBaseLocalRot = Quaternion.identity;
        float      _mainWeaponBaseRadius   = 0.14f;

        // Socket-relative gripping parameters
        Quaternion _mainWeaponSockInvRot = Quaternion.identity;
        Matrix4x4  _mainWeaponMHandToSock = Matrix4x4.identity;
        Quaternion _lHandBindLocalRot = Quaternion.identity;

        // Animation state
        string    _curActionStateName = "idle";
        string    _curActionKey       = "";
        string    _curLocomotionClipName = "";
        string    _activeStatusVisual = "";

        /// <summary>
        /// Property names are converted to integer IDs once per type, so material and
        /// property-block calls made each frame skip the string lookup.
        /// </summary>
        static readonly int PropBaseColor    = Shader.PropertyToID("_BaseColor");
        static readonly int PropColorLegacy  = Shader.PropertyToID("_Color");
        static readonly int PropBaseMap      = Shader.PropertyToID("_BaseMap");
        static readonly int PropMainTex      = Shader.PropertyToID("_MainTex");
        static readonly int PropEmissionColor = Shader.PropertyToID("_EmissionColor");
        static readonly int PropEmissionMap  = Shader.PropertyToID("_EmissionMap");
        static readonly int PropDetailSharpness = Shader.PropertyToID("_DetailSharpness");
        static readonly int PropMicroBump = Shader.PropertyToID("_MicroBump");
        static readonly int PropSkinSubsurface = Shader.PropertyToID("_SkinSubsurface");
        static readonly int PropRimStrength = Shader.PropertyToID("_RimStrength");
        static readonly int PropExposureTrim = Shader.PropertyToID("_ExposureTrim");
        static readonly int PropSmoothness = Shader.PropertyToID("_Smoothness");
        static readonly int PropMetallic = Shader.PropertyToID("_Metallic");
        static readonly int PropCutoff = Shader.PropertyToID("_Cutoff");
        static readonly int PropFaceExpr = Shader.PropertyToID("_FaceExpr");
        static readonly int PropFaceEyeRect = Shader.PropertyToID("_FaceEyeRect");
        static readonly int PropFaceMouthRect = Shader.PropertyToID("_FaceMouthRect");
        static readonly int PropEquipGlowColor = Shader.PropertyToID("_EquipGlowColor");
        static readonly int PropEquipGlowParams = Shader.PropertyToID("_EquipGlowParams");
        /// <summary>
        /// These two IDs are public, unlike the rest, so code outside this class can address the
        /// status tint and status parameters.
        /// </summary>
        public  static readonly int PropStatusTint  = Shader.PropertyToID("_StatusTint");
        public static readonly int PropStatusParams = Shader.PropertyToID("_StatusParams");

        /// <summary>
        /// Static, so the texture cache is shared by every assembler instance, keyed by string.
        /// </summary>
        static readonly Dictionary<string, Texture2D> _optionTexCache = new Dictionary<string, Texture2D>();

        // ── Material runtime state ─────────────────────────────────────────
        readonly List<Material> _runtimeMaterials = new List<Material>();
        float _deleteDimApplied = 1f;

        // ── Cached bone hierarchy ──────────────────────────────────────────
        struct HandBones
        {
            /// <summary>
            /// Finger bones of one hand. Any of them may be null when the skeleton lacks that bone.
            /// </summary>
            public Transform f0, f01, f1, f11, f2, f21;
            /// <summary>Local rotation of f0 as authored on the mesh skeleton (rest/bind pose).</summary>
            public Quaternion f0BindLocalRot;
            /// <summary>
            /// Valid needs only f1 or f2, so f0 and the other bones may still be null when Valid is
            /// true.
            /// </summary>
            public bool Valid => f1 != null || f2 != null;
        }

        // Keeps its object on a bone's position with world-up orientation;
        // falls back to 10 m above the root and removes itself when both are gone.
        class RensarenBoneWorldUpFollower : MonoBehaviour
        {
            public Transform targetBone;
            public Transform fallbackRoot;

            /// <summary>
            /// Runs in LateUpdate, after animation has moved the bones, so the position copied is
            /// the bone's pose for this frame.
            /// </summary>
            void LateUpdate()
            {
                if (targetBone != null)
                {
                    transform.position = targetBone.position;
                    // Only the position follows the bone. The rotation is reset to identity so the
                    // object stays world-aligned however the bone turns.
                    transform.rotation = Quaternion.identity;
                    return;
                }
                if (fallbackRoot != null)
                {
                    transform.position = fallbackRoot.position + Vector3.up * 10f;
                    transform.rotation = Quaternion.identity;
                    return;
                }
                // Destroyed bones and roots compare equal to null in Unity, so once both are gone
                // the follower removes its own GameObject.
                Object.Destroy(gameObject);
            }
        }

        // Original material look, restored when the berserk visual ends.
        struct OrigMatVisual
        {
            /// <summary>
            /// Each has* flag records whether the paired value was captured, so a restore can skip
            /// values that were never read.
            /// </summary>
            public Color baseColor;
            public bool hasBaseColor;
            public Color emissionColor;
            public bool hasEmissionColor;
            public Texture emissionMap;
            public bool hasEmissionMap;
            public bool hadEmissionKeyword;
        }

        // Grip centre and radius per weapon model, first match wins.
        // A non-empty suffix additionally requires the path to end with it.
        static readonly (string key, string suffix, float x, float y, float radius)[] WeaponGripSpecs =
        {
            ("china/weapon/sword_",      "",       -0.149f, -0.149f, 0.15f),
            ("china/weapon/blade_",      "",       -0.04f,  -0.117f, 0.13f),
            ("china/weapon/spear_01",    "",        0.117f, -0.22f,  0.191f),
            ("china/weapon/spear_02",    "",        0.131f, -0.112f, 0.177f),
            ("china/weapon/spear_03",    "",        0.121f, -0.075f, 0.162f),
            ("china/weapon/spear_04",    "",        0.065f, -0.062f, 0.12f),
            ("china/weapon/spear_05",    "",        0.088f, -0.13f,  0.167f),
            ("china/weapon/spear_06",    "",        0.115f, -0.183f, 0.205f),
            ("china/weapon/spear_07",    "",        0.119f, -0.179f, 0.208f),
            ("china/weapon/spear_08",    "",        0.08f,  -0.2f,   0.254f),
            ("china/weapon/spear_09",    "",        0.046f, -0.375f, 0.189f),
            ("china/weapon/spear_",      "",        0.117f, -0.22f,  0.19f),
            ("china/weapon/tblade_01",   "",        0.064f, -0.098f, 0.135f),
            ("china/weapon/tblade_02",   "",        0.123f, -0.101f, 0.183f),
            ("china/weapon/tblade_03",   "",        0.111f, -0.139f, 0.197f),
            ("china/weapon/tblade_04",   "",        0.115f, -0.101f, 0.175f),
            ("china/weapon/tblade_05",   "",        0.123f, -0.168f, 0.197f),
            ("china/weapon/tblade_06",   "",        0.067f, -0.171f, 0.164f),
            ("china/weapon/tblade_07",   "",        0.117f, -0.266f, 0.239f),
            ("china/weapon/tblade_08",   "",        0.114f, -0.256f, 0.21f),
            ("china/weapon/tblade_09",   "",        0.325f, -0.402f, 0.241f),
            ("china/weapon/tblade_",     "",        0.111f, -0.17f,  0.19f),
            ("china/weapon/bow_",        "",        0.927f, -0.167f, 0.13f),
            ("europe/weapon/sword_",     "",       -0.06f,  -0.141f, 0.12f),
            ("europe/weapon/tsword_",    "",       -0.095f, -0.136f, 0.13f),
            ("europe/weapon/axe_",       "_l.bsr",  0.066f, -0.121f, 0.12f),
            ("europe/weapon/axe_",       "",       -0.029f, -0.126f, 0.12f),
            ("europe/weapon/dagger_",    "_l.bsr", -0.095f, -0.142f, 0.15f),
            ("europe/weapon/dagger_",    "",       -0.001f, -0.142f, 0.15f),
            ("europe/weapon/staff_",     "",       -0.019f, -0.072f, 0.13f),
            ("europe/weapon/darkstaff_", "",       -0.018f, -0.047f, 0.09f),
            ("europe/weapon/tstaff_",    "",       -0.01f,  -0.123f, 0.13f),
            ("europe/weapon/crossbow_",  "",       -0.275f, -0.227f, 0.19f),
            ("europe/weapon/harp_",      "_f.bsr",  0.12f,  -0.118f, 0.16f),
            ("europe/weapon/harp_",      "",       -0.2f,   -0.044f, 0.13f),
        };

        /// <summary>
        /// Normalises the path, requires a "/weapon/" segment, then scans WeaponGripSpecs in order
        /// and returns the first row whose key occurs in the path and whose suffix, if set, ends
        /// it. Order matters: numbered rows such as "spear_03" come before the catch-all "spear_",
        /// and the suffixed axe, dagger and harp rows come before their plain rows. Example:
        /// "Data\China\Weapon\spear_03.bsr" becomes "data/china/weapon/spear_03.bsr" and yields
        /// centre (0.121, -0.075) with radius 0.162.
        /// </summary>
        static bool TryGetWeaponGripSpec(string bsrPath, out Vector2 rawCenterXY, out float gripRadius)
        {
            // The out values are set before any early return, so a miss always reports a zero
            // centre and the default radius 0.14.
            rawCenterXY = Vector2.zero;
            gripRadius = 0.14f;
            if (string.IsNullOrEmpty(bsrPath)) return false;

            // Backslashes are turned into slashes and the text is lower-cased with the invariant
            // culture, so the keys match whatever the separator or letter case.
            string path = bsrPath.Replace('\\', '/').ToLowerInvariant();
            if (!path.Contains("/weapon/")) return false;

            foreach (var spec in WeaponGripSpecs)
            {
                if (!path.Contains(spec.key)) continue;
                if (spec.suffix.Length > 0 && !path.EndsWith(spec.suffix)) continue;
                rawCenterXY = new Vector2(spec.x, spec.y);
                gripRadius = spec.radius;
                return true;
            }
            return false;
        }

        /// <summary>
        /// CleanupRuntimeAssets runs first, while the renderer and object references below are
        /// still assigned.
        /// </summary>
        public void ClearAll()
        {
            CleanupRuntimeAssets();
            _bodyRenderers.Clear();
            _headSlotSmr = null;
            _shoulderSlotSmr = null;
            _chestSlotSmr = null;
            _legsSlotSmr = null;
            _handsSlotSmr = null;
            _feetSlotSmr = null;
            _avatarDressSmr = null;
            _avatarHatSmr = null;
            _avatarAttachSmr = null;
            _avatarSpiritSmr = null;
            _avatarFlagSmr = null;
            _jobSuitSmr = null;
            _mainWeaponGo = null;
            _offhandWeaponGo = null;
            _shieldGo = null;
            _hasRightWeapon = false;
            _hasLeftWeapon = false;
            _rWeaponRadius = 0.14f;
            _lWeaponRadius = 0.14f;
            _mainWeaponIsLeft = false;
            _mainWeaponAllows2H = false;
            _mainAnchorHand = null;
            _mainOtherHand = null;
            _rHandMid = null;
            _lHandMid2 = null;
            _hasRHandMidBind = false;
            _hasLHandMid2Bind = false;
            _isFemaleHand = false;
            _lUpperArm = null;
            _lForearm = null;
            _lHand = null;
            _lHandBindLocalRot = Quaternion.identity;
            // default(HandBones) sets every bone to null, so Valid turns false for both hands.
            _rightHand = default(HandBones);
            _leftHand = default(HandBones);
            if (_charRoot != null)
            {
                // Destroy only takes effect at the end of the frame, so the root is deactivated
                // first to hide it at once.
                _charRoot.SetActive(false);
                Object.Destroy(_charRoot);
                _charRoot = null;
            }
            _meta = null;
            _legacyAnim = null;
            _curActionKey = "";
            _curLocomotionClipName = "";
            _curLocomotionWalkSpeed = 0f;
            _animFrozen = false;
            _eyesForcedClosed = false;
            _activeStatusVisual = "";
            _hitFlashTimer = 0f;
            _statusMpbDirty = false;
        }

        // Blink / facial animation state
        float _blinkTimer  = 2.6f;
        float _blinkPhase  = -1f;
        float _lastMorphMouth = -1f;
    }

    // Sparkling glints on an enchanted weapon or shield.
    //
    // Every glint is a CHILD of the item's own root transform, with positions
    // in root-local space, so it moves and rotates together with the mesh.
    //
    // Shields: diamond gems orbit the face centre `localStart`.
    // Weapons: each gem slides slowly along the weapon's length and wraps.
    public class RensarenEquipGlowRig : MonoBehaviour
    {
        /// <summary>
        /// Static buffer shared by every rig for camera searches. It is only ever enlarged, never
        /// shrunk.
        /// </summary>
        private static Camera[] _camSearchScratch = new Camera[8];
        public Camera overrideCamera;
        /// <summary>
        /// Per-glint parameters stored by SpawnGlint and read back every LateUpdate. For shields,
        /// phase and spd are in radians; for weapons, phase is a start fraction of the lap.
        /// </summary>
        readonly List<(Transform node, float baseScale, float phase, float spd, float rx, float rz, float latOff)> _nodes =
            new List<(Transform, float, float, float, float, float, float)>();
        readonly List<Material> _mats = new List<Material>();
        bool  _isShield;
        Vector3 _localStart;
        Vector3 _localEnd;

        /// <summary>
        /// Each call spawns a new set of glints. Gem count, colour and size grow with sealTier, and
        /// optLevel adds option-coloured gems and sparks.
        /// </summary>
        public void Configure(Vector3 localStart, Vector3 localEnd,
                              Vector3 boundsSize, int sealTier, int optLevel, bool isShield,
                              Color optColor)
        {
            _localStart = localStart;
            _localEnd   = localEnd;
            _isShield   = isShield;
            // Texture fallbacks: diamond falls back to the blue light texture, dot falls back to
            // diamond, and sparkDot tries two textures before falling back to dot.
            Texture2D diamond  = RensarenEfpRuntime.ResolveVfxTexture("vfx/01diamond")
                              ?? RensarenEfpRuntime.ResolveVfxTexture("vfx/light-001_blue");
            Texture2D dot      = RensarenEfpRuntime.ResolveVfxTexture("vfx/light-001_blue") ?? diamond;
            Texture2D sparkDot = RensarenEfpRuntime.ResolveVfxTexture("vfx/oura_18")
                              ?? RensarenEfpRuntime.ResolveVfxTexture("vfx/smoke3")
                              ?? dot;
            // Seal tiers 3 and above give gold, 2 magenta and 1 light blue. A tier of 0 or below
            // uses optColor with alpha 0.84.
            Color sealGem = sealTier >= 3 ? new Color(1.0f,  0.78f, 0.22f, 0.96f)   // gold
                          : sealTier == 2 ? new Color(0.96f, 0.36f, 0.80f, 0.95f)   // magenta
                          : sealTier == 1 ? new Color(0.64f, 0.86f, 1.0f,  0.94f)   // light blue
                          : new Color(optColor.r, optColor.g, optColor.b, 0.84f);
            if (isShield)
            {
                // Face gems orbit the shield centre, flat on the shield face.
                float radX = Mathf.Clamp(boundsSize.x * 0.4f, 1.8f, 3.6f);
                // The Y radius is taken from bounds z because LateUpdate places shield glints in
                // the local X/Z plane (cos on x, sin on z). Example: a bounds x of 6 gives 2.4,
                // while 10 gives 4, clamped to 3.6.
                float radY = Mathf.Clamp(boundsSize.z * 0.4f, 2.0f, 3.9f);
                // Tiers 3, 2 and 1 give 6, 5 and 4 gems. Unsealed shields get 3 gems at optLevel 5
                // or above, otherwise 2.
                int shieldGems = sealTier >= 3 ? 6
                               : sealTier == 2 ? 5
                               : sealTier == 1 ? 4
                               : optLevel >= 5 ? 3 : 2;
                for (int i = 0; i < shieldGems; i++)
                {
                    // Phases are spread evenly round the circle: with 4 gems they are 0, π/2, π
                    // and 3π/2.
                    float phase = (float)i / shieldGems * Mathf.PI * 2f;
                    // From optLevel 5, odd-indexed gems take the option colour: the plain option
                    // colour when unsealed, otherwise a 35% blend of it into the seal colour.
                    Color gemColor = optLevel >= 5 && sealTier == 0 && (i % 2 == 1)
                        ? new Color(optColor.r, optColor.g, optColor.b, 0.90f)
                        : optLevel >= 5 && (i % 2 == 1)
                            ? Color.Lerp(sealGem, new Color(optColor.r, optColor.g, optColor.b, 0.92f), 0.35f)
                            : sealGem;
                    float scale = (i % 2 == 0 ? 1.25f : 0.92f)
                        * (sealTier >= 3 ? 1.18f : sealTier == 2 ? 1.08f : 1f);
                    // Even-indexed gems use the diamond texture, a larger scale and latOff 0.16.
                    // Speed in rad/s is 1.8 + 0.16 per tier + 0.28 × (i % 3); for tier 2 and i = 4
                    // that gives 1.8 + 0.32 + 0.28 = 2.4.
                    SpawnGlint(i % 2 == 0 ? diamond : dot, gemColor, localStart,
                               scale, phase, 1.8f + sealTier * 0.16f + (i % 3) * 0.28f,
                               radX, radY, i % 2 == 0 ? 0.16f : 0.28f,
                               sealTier >= 3 ? 2.25f : 2.05f);
                }
                // The spark ring is added only at optLevel 5+ or seal tier 2+. The negative speed
                // makes sparks orbit opposite to the gems, offset by 0.5 rad and on a radius 2%
                // larger.
                if (optLevel >= 5 || sealTier >= 2)
                {
                    int sparks = sealTier >= 3 ? 6 : (optLevel >= 9 ? 5 : 4);
                    Color sparkCol = sealTier >= 2 ? sealGem : optColor;
                    Color sparkTint = new Color(sparkCol.r, sparkCol.g, sparkCol.b,
                                                sealTier >= 3 ? 0.54f : (optLevel >= 7 ? 0.46f : 0.38f));
                    for (int i = 0; i < sparks; i++)
                    {
                        float phase = (float)i / sparks * Mathf.PI * 2f + 0.5f;
                        SpawnGlint(sparkDot, sparkTint, localStart,
                                   sealTier >= 3 ? 2.25f : 1.95f, phase, -1.3f - (i % 2) * 0.22f,
                                   radX * 1.02f, radY * 1.02f, 0.12f,
                                   sealTier >= 3 ? 1.80f : 1.55f);
                    }
                }
                // Return so shields skip the weapon layout below.
                return;
            }

            // Weapons: a few enchant gems plus sparks spread along the length.
            int weaponGems = sealTier >= 3 ? 6
                             : sealTier == 2 ? 5
                             : sealTier == 1 ? 4
                             : optLevel >= 7 ? 3 : 2;
            for (int i = 0; i < weaponGems; i++)
            {
                // t sets both the spawn point between localStart and localEnd and the glint's
                // starting lap fraction; 4 gems give 0, 0.25, 0.5 and 0.75.
                float t = (float)i / weaponGems;
                // Weapons add option colour from optLevel 3, against 5 for shields, with a 32%
                // blend when sealed.
                Color gemColor = optLevel >= 3 && sealTier == 0 && (i % 2 == 1)
                    ? new Color(optColor.r, optColor.g, optColor.b, 0.92f)
                    : optLevel >= 3 && (i % 2 == 1)
                        ? Color.Lerp(sealGem, new Color(optColor.r, optColor.g, optColor.b, 0.92f), 0.32f)
                        : sealGem;
                float scale = (i % 2 == 0 ? 1.15f : 0.85f)
                    * (sealTier >= 3 ? 1.22f : sealTier == 2 ? 1.10f : 1f);
                // The sign alternates so consecutive gems wobble on opposite sides of the weapon's
                // axis.
                float lat = (i % 2 == 0 ? 1f : -1f) * (sealTier >= 3 ? 0.42f : 0.34f);
                SpawnGlint(i % 2 == 0 ? diamond : dot, gemColor, Vector3.Lerp(localStart, localEnd, t), scale,
                           t, 0.44f + sealTier * 0.06f + (i % 3) * 0.12f, 0.34f, 0.34f, lat,
                           sealTier >= 3 ? 2.28f : 2.08f);
            }
            // Sparks appear at optLevel 3+ or seal tier 2+. Their colour leans toward the seal
            // colour by 68% for tier 2 and above and by 55% for tier 1.
            if (optLevel >= 3 || sealTier >= 2)
            {
                int sparks = sealTier >= 3 ? 6
                    : (optLevel >= 9 ? 6 : optLevel >= 5 || sealTier == 2 ? 5 : 4);
                Color sparkCol = sealTier >= 2 ? Color.Lerp(optColor, sealGem, 0.68f)
                    : sealTier == 1 ? Color.Lerp(optColor, sealGem, 0.55f) : optColor;
                Color sparkTint = new Color(sparkCol.r, sparkCol.g, sparkCol.b,
                                            sealTier >= 3 ? 0.54f : sealTier == 2 ? 0.44f
                                            : (optLevel >= 7 ? 0.48f : optLevel >= 5 ? 0.38f : 0.28f));
                for (int i = 0; i < sparks; i++)
                {
                    // The 0.35 offset staggers sparks against the gems: 4 sparks start at
                    // fractions 0.0875, 0.3375, 0.5875 and 0.8375.
                    float t = (i + 0.35f) / sparks;
                    float lat = (i % 2 == 0 ? 1f : -1f) * 0.30f;
                    SpawnGlint(sparkDot, sparkTint, Vector3.Lerp(localStart, localEnd, t),
                               sealTier >= 3 ? 2.45f : 2.15f, t, 0.36f + (i % 2) * 0.1f, 0.28f, 0.28f, lat,
                               sealTier >= 3 ? 1.82f : 1.58f);
                }
            }
        }

        /// <summary>
        /// Builds one glint quad under this rig's transform and records its animation parameters in
        /// _nodes.
        /// </summary>
        void SpawnGlint(Texture2D tex, Color col, Vector3 pos, float scale, float phase,
                        float spd, float rx, float rz, float latOff, float boost)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The collider is removed so the glint takes no part in physics.
            Object.Destroy(quad.GetComponent<Collider>());
            quad.name = "EquipGlint";
            // Child of the item root, so it follows the mesh.
            quad.transform.SetParent(transform, false);
            // The parent was set with worldPositionStays false, so pos and scale are read in the
            // item root's local space.
            quad.transform.localPosition = pos;
            quad.transform.localScale    = Vector3.one * scale;
            var mr = quad.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Each glint gets its own material, tracked in _mats so OnDestroy can free it.
            var m = RensarenEfpRuntime.MakeEfpMaterial(tex, col, true, boost, 1f);
            _mats.Add(m);
            mr.sharedMaterial = m;
            _nodes.Add((quad.transform, scale, phase, spd, rx, rz, latOff));
        }

        /// <summary>
        /// Moves, scales and turns every glint from Time.unscaledTime, after finding a camera to
        /// face.
        /// </summary>
        void LateUpdate()
        {
            if (_nodes.Count == 0) return;
            // Resolve the camera once: on layers 29/30 the first camera that
            // renders this layer, otherwise the main camera. Then reuse it.
            var cam = overrideCamera;
            if (cam == null)
            {
                if (gameObject.layer == 29 || gameObject.layer == 30)
                {
                    int maskBit = 1 << gameObject.layer;
                    int n = Camera.allCamerasCount;
                    // GetAllCameras fills only as many slots as the array has, so the buffer is
                    // grown to at least the current camera count.
                    if (_camSearchScratch.Length < n) _camSearchScratch = new Camera[Mathf.Max(8, n)];
                    int wrote = Camera.GetAllCameras(_camSearchScratch);
                    for (int k = 0; k < wrote; k++)
                    {
                        var c = _camSearchScratch[k];
                        // The found camera is stored in overrideCamera, so the search runs only
                        // until a camera is found.
                        if (c != null && (c.cullingMask & maskBit) != 0) { cam = c; overrideCamera = c; break; }
                    }
                }
                if (cam == null)
                {
                    cam = Camera.main;
                    if (cam != null) overrideCamera = cam;
                }
            }
            // With no camera, the glints keep the position, scale and rotation from their last
            // update.
            if (cam == null) return;
            // Glints face the camera plane and spin about their own normal.
            var rot = cam.transform.rotation;
            // Unscaled time keeps the glints moving while Time.timeScale is 0.
            float t = Time.unscaledTime;
            for (int i = 0; i < _nodes.Count; i++)
            {
                var (tr, baseS, phase, spd, rx, rz, latOff) = _nodes[i];
                if (tr == null) continue;
                if (_isShield)
                {
                    // The orbit angle advances at spd rad/s. The radius factor r swings between
                    // 0.68 and 1.04, and y bobs ±0.12 around latOff at twice the orbit rate.
                    float ang = t * spd + phase;
                    float r   = 0.86f + 0.18f * Mathf.Sin(t * 2.4f + phase * 2f);
                    tr.localPosition = _localStart + new Vector3(Mathf.Cos(ang) * rx * r,
                                                                  latOff + 0.12f * Mathf.Sin(ang * 2f),
                                                                  Mathf.Sin(ang) * rz * r);
                    // The scale factor c ranges from 0.62 to 1.14, giving a twinkle at each gem's
                    // own phase.
                    float c = 0.62f + 0.52f * Mathf.Abs(Mathf.Sin(t * 3.6f + phase * 1.7f));
                    tr.localScale = Vector3.one * (baseS * c);
                }
                else
                {
                    // Each gem laps along the weapon's length, fading in and
                    // out at the ends, with phase-staggered brightness.
                    float frac = Mathf.Repeat(t * spd + phase, 1f);
                    // inv is sin(frac·π), which is 0 at both ends of a lap and 1 in the middle, so
                    // a glint shrinks to nothing as it wraps from end back to start. One lap lasts
                    // 1/spd seconds; for spd 0.44 that is about 2.3 s.
                    float inv = Mathf.Sin(frac * Mathf.PI);
                    float wob = frac * Mathf.PI * 3f + phase * 6.283f;
                    Vector3 basePos = Vector3.Lerp(_localStart, _localEnd,
                        Mathf.Lerp(0.08f, 0.96f, frac));
                    // The wobble moves the glint by up to latOff on local x and ±0.16 on y,
                    // leaving z on the axis.
                    tr.localPosition = basePos + new Vector3(Mathf.Cos(wob) * latOff, Mathf.Sin(wob) * 0.16f, 0f);
                    float c = inv * (0.65f + 0.45f * Mathf.Abs(Mathf.Sin(t * 4.5f + phase * 9f)));
                    tr.localScale = Vector3.one * (baseS * c);
                }
                // A world rotation equal to the camera's turns each quad to face the camera plane
                // whatever the item's rotation, spun about its own normal at 65°/s and offset by
                // phase.
                tr.rotation = rot * Quaternion.AngleAxis(t * 65f + phase * 180f, Vector3.forward);
            }
        }
        /// <summary>
        /// Materials made at runtime are not freed along with their GameObjects, so each glint
        /// material is destroyed here.
        /// </summary>
        void OnDestroy()
        {
            for (int i = 0; i < _mats.Count; i++)
                if (_mats[i] != null) Object.Destroy(_mats[i]);
            _mats.Clear();
        }
    }
}
