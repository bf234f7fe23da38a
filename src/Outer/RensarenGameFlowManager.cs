using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using RENSAREN.Core;
using RENSAREN.Data;
using RENSAREN.World;

namespace RENSAREN.Outer
{
    /// <summary>
    /// The scene's root behaviour. At start it creates what every screen relies on (main camera
    /// with the spline camera, sun light, EventSystem, audio, message box), the four front-door
    /// screens, and then runs the intro. It owns the active map cluster and moves the player
    /// between screens, into the world, and through teleport loading screens.
    /// </summary>
    public class RensarenGameFlowManager : MonoBehaviour
    {
        public static RensarenGameFlowManager Instance { get; private set; }

        public RensarenFlowState State { get; set; }
        public RensarenSplineCamera CameraCtrl { get; private set; }
        public Light SunLight { get; private set; }
        public Transform ActiveMapRoot { get; private set; }
        public bool IsTransitioning { get; private set; }

        private Step1IntroLoginUI _step1;
        private Step2CharSelectUI _step2;
        private Step4CharCreateUI _step4;
        private Step6LoadingMissionUI _step6;
        private RensarenWorldHudUI _hud;
        private RensarenWorldManager _worldMgr;
        private string _activeCluster;
        private Transform _skyRig;

        private static Camera _cachedMainCamera;
        private static string _cursorMode;

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            var cat = RensarenDatabase.Instance.Catalog;

            var camGo = new GameObject("Main Camera");
            camGo.tag = "MainCamera";
            var cam = camGo.AddComponent<Camera>();
            cam.nearClipPlane = 0.5f;
            cam.farClipPlane = 6000f;
            CameraCtrl = camGo.AddComponent<RensarenSplineCamera>();
            _cachedMainCamera = cam;

            // The sky dome follows the camera; SyncSkyRigToFarClip keeps it inside the far plane.
            _skyRig = new GameObject("SkyRig").transform;
            _skyRig.SetParent(camGo.transform, false);
            if (cat?.skyboxMat != null)
            {
                var dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(dome.GetComponent<Collider>());
                dome.name = "SkyDome";
                dome.transform.SetParent(_skyRig, false);
                dome.GetComponent<Renderer>().sharedMaterial = cat.skyboxMat;
            }
            SyncSkyRigToFarClip(cam.farClipPlane);

            var sunGo = new GameObject("SunLight");
            sunGo.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            SunLight = sunGo.AddComponent<Light>();
            SunLight.type = LightType.Directional;
            SunLight.shadows = LightShadows.Soft;

            new GameObject("EventSystem").AddComponent<EventSystem>();
            new GameObject("RensarenAudioManager").AddComponent<RensarenAudioManager>();
            new GameObject("RensarenMessageBox").AddComponent<RensarenMessageBox>();

            _step1 = CreateScreen<Step1IntroLoginUI>("Step1_IntroLogin");
            _step2 = CreateScreen<Step2CharSelectUI>("Step2_CharSelect");
            _step4 = CreateScreen<Step4CharCreateUI>("Step4_CharCreate");
            _step6 = CreateScreen<Step6LoadingMissionUI>("Step6_Loading");
            _step1.Initialize(this);
            _step2.Initialize(this);
            _step4.Initialize(this);
            _step6.Initialize(this);

            var patchCfg = RensarenPatchUpdater.LoadConfig();
            if (!string.IsNullOrWhiteSpace(patchCfg.patchBaseUrl))
                StartCoroutine(RensarenServerRates.FetchFromVpsCoroutine(patchCfg.patchBaseUrl, patchCfg.connectTimeoutSec));

            State = RensarenFlowState.PreLogo;
            _step1.EnterPreLogoAndIntro();
        }

        private T CreateScreen<T>(string name) where T : MonoBehaviour
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go.AddComponent<T>();
        }

        // ===================================================================
        // SCREEN FLOW
        // ===================================================================

        /// <summary>
        /// The fly-in spline plays only when coming from login. enterWorld is accepted for the
        /// creation screen's calls; no caller asks for it. Coming from the world (which has saved and
        /// torn itself down), its HUD is hidden as any screen that is left.
        /// </summary>
        public void GoToCharSelect(bool fromLogin = false, bool enterWorld = false)
        {
            if (_hud != null) _hud.gameObject.SetActive(false);
            _step1.gameObject.SetActive(false);
            _step4.gameObject.SetActive(false);
            _step2.EnterCharSelect(fromLogin);
        }

        public void GoToCharCreate(RensarenRace race)
        {
            _step2.gameObject.SetActive(false);
            _step4.EnterCreate(race);
        }

        public void GoBackToLogin()
        {
            if (_hud != null) _hud.gameObject.SetActive(false);
            _step2.gameObject.SetActive(false);
            _step1.EnterLoginDirectly();
        }

        /// <summary>
        /// The world HUD and manager are created on the first entry and kept; the world then
        /// activates its city's cluster with InWorld.
        /// </summary>
        public void GoToLoadingToWorld(RensarenSavedCharacter sc)
        {
            State = RensarenFlowState.LoadingToWorld;
            _step1.gameObject.SetActive(false);
            _step2.gameObject.SetActive(false);
            _step4.gameObject.SetActive(false);
            if (_hud == null) _hud = new GameObject("RensarenWorldHudUI").AddComponent<RensarenWorldHudUI>();
            if (_worldMgr == null) _worldMgr = new GameObject("RensarenWorldManager").AddComponent<RensarenWorldManager>();
            _step6.BeginWorldLoad(sc, (ch, onProgress) => _worldMgr.EnterWorldAsync(ch, _hud, onProgress));
        }

        /// <summary>
        /// Shows the teleport loading screen while the world's routine runs; IsTransitioning
        /// blocks new warps meanwhile. The flag picks the Europe artwork when the city has none.
        /// </summary>
        public void RunAuthenticTeleportTransition(int cityId, string cityName, bool isEuropeFallback, Func<Action<string, float>, IEnumerator> routine)
        {
            if (IsTransitioning) return;
            StartCoroutine(TeleportTransition(cityId, cityName, isEuropeFallback, routine));
        }

        private IEnumerator TeleportTransition(int cityId, string cityName, bool isEuropeFallback, Func<Action<string, float>, IEnumerator> routine)
        {
            IsTransitioning = true;
            _step6.ShowAuthenticTeleportScreen(cityId, cityName, isEuropeFallback);
            if (routine != null)
                yield return routine((text, p) => _step6.SetTeleportProgress(p, text));
            _step6.HideAuthenticTeleportScreen();
            IsTransitioning = false;
        }

        // ===================================================================
        // MAP CLUSTERS
        // ===================================================================

        /// <summary>
        /// Makes the cluster's prefab the active map, replacing the previous one; asking for the
        /// active cluster again only changes the state.
        /// </summary>
        public void ActivateMapCluster(string cluster, RensarenFlowState state)
        {
            State = state;
            if (ActiveMapRoot != null && _activeCluster == cluster) return;
            SetMapRoot(cluster, state, RensarenDatabase.Instance.Catalog?.GetMapPrefab(cluster));
        }

        public IEnumerator ActivateMapClusterAsync(string cluster, RensarenFlowState state, Action<string, float> onProgress, Action<Transform> onRootReady)
        {
            State = state;
            if (ActiveMapRoot == null || _activeCluster != cluster)
            {
                GameObject prefab = null;
                var cat = RensarenDatabase.Instance.Catalog;
                if (cat != null)
                    yield return cat.GetMapPrefabAsync(cluster, p => onProgress?.Invoke(cluster, p), go => prefab = go);
                SetMapRoot(cluster, state, prefab);
            }
            onProgress?.Invoke(cluster, 1f);
            onRootReady?.Invoke(ActiveMapRoot);
        }

        private void SetMapRoot(string cluster, RensarenFlowState state, GameObject prefab)
        {
            if (ActiveMapRoot != null) Destroy(ActiveMapRoot.gameObject);
            var root = prefab != null ? Instantiate(prefab) : CreatePlaceholderMap(state == RensarenFlowState.InWorld ? cluster : null);
            root.name = "Map_" + cluster;
            ActiveMapRoot = root.transform;
            _activeCluster = cluster;
        }

        /// <summary>
        /// Stands in for a cluster whose art is not there. A world cluster gets flat ground at its
        /// city's spawn height over the city's region box, as the terrain regions
        /// Terrain/Region_rx_ry that the world indexes, so clicks and ground probes hit it.
        /// </summary>
        private static GameObject CreatePlaceholderMap(string worldCluster)
        {
            var root = new GameObject();
            if (worldCluster == null) return root;
            RensarenCityDef city = null;
            foreach (var c in RensarenWorldDatabase.Instance.Cities)
                if (c != null && string.Equals(c.cluster, worldCluster, StringComparison.OrdinalIgnoreCase)) { city = c; break; }
            if (city == null) return root;

            const float pitch = 1920f;
            float groundY = RensarenWorldDatabase.GetCityStarterSpawn(city).y;
            var terrain = new GameObject("Terrain").transform;
            terrain.SetParent(root.transform, false);
            for (int rx = city.minRx; rx <= city.maxRx; rx++)
                for (int ry = city.minRy; ry <= city.maxRy; ry++)
                {
                    var region = new GameObject($"Region_{rx}_{ry}");
                    region.transform.SetParent(terrain, false);
                    region.transform.localPosition = new Vector3((rx - city.originRx) * pitch, 0f, (ry - city.originRy) * pitch);
                    var ground = region.AddComponent<BoxCollider>();
                    ground.center = new Vector3(pitch * 0.5f, groundY - 0.5f, pitch * 0.5f);
                    ground.size = new Vector3(pitch, 1f, pitch);
                }
            return root;
        }

        // ===================================================================
        // CAMERA, SKY, CURSOR, FRAME PACING
        // ===================================================================

        public void SyncSkyRigToFarClip(float farClip)
        {
            if (_skyRig != null) _skyRig.localScale = Vector3.one * (farClip * 0.9f);
        }

        /// <summary>Called every frame by the world, so it only looks the camera up once.</summary>
        public static Camera GetCachedMainCamera()
        {
            if (_cachedMainCamera == null)
                _cachedMainCamera = Instance != null && Instance.CameraCtrl != null ? Instance.CameraCtrl.UnityCamera : Camera.main;
            return _cachedMainCamera;
        }

        /// <summary>
        /// Modes "normal", "hand", "talk", "attack", "move" use the catalog's cursor textures; a
        /// missing texture gives the system cursor. Repeating the current mode does nothing.
        /// </summary>
        public static void SetCursorMode(string mode)
        {
            if (_cursorMode == mode) return;
            _cursorMode = mode;
            var cat = RensarenDatabase.Instance.Catalog;
            Texture2D tex = cat == null ? null
                : mode == "hand" ? cat.cursorHandTex
                : mode == "talk" ? cat.cursorTalkTex
                : mode == "attack" ? cat.cursorAttackTex
                : mode == "move" ? cat.cursorMoveTex
                : cat.cursorTex;
            Cursor.SetCursor(tex, Vector2.zero, CursorMode.Auto);
        }

        public static void ApplyStableFramePacing(bool vsyncOn)
        {
            QualitySettings.vSyncCount = vsyncOn ? 1 : 0;
            Application.targetFrameRate = vsyncOn ? -1 : 60;
        }
    }
}
