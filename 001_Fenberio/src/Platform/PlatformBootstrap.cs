/*
 * On mobile, sets vsync and a 60 fps target, and controls the active state of the first object
 * tagged "MobileWidget" in the active scene. Controls start hidden in Awake. On mobile they appear
 * the first time GameplayInputGate reports ready, and they are hidden whenever it reports not
 * ready. Other code may write MobileControlsVisible, and Update reapplies it whenever the root's
 * active state differs, unless SuppressAutoSync is set.
 */
using Fenberio.Gameplay;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fenberio.Platform
{
    /// <summary>
    /// 全局平台初始化。放在 Bootstrap/启动场景中，自动根据平台配置显示控件、锁定帧率等。
    /// </summary>
    [AddComponentMenu("Fenberio/Platform/Platform Bootstrap")]
    public sealed class PlatformBootstrap : MonoBehaviour
    {
        /// <summary>是否为移动端。</summary>
        public static bool IsMobile => UnityEngine.Device.Application.isMobilePlatform;

        /// <summary>组件可写入此值来控制移动端控件显隐；PlatformBootstrap 会在 AutoSync 之后覆盖应用。</summary>
        public static bool MobileControlsVisible;

        /// <summary>组件可设为 true 来暂停自动同步 MobileControlsVisible。</summary>
        public static bool SuppressAutoSync;

        /// <summary>移动端控件的根 GameObject。</summary>
        public static GameObject MobileControlsRoot { get; private set; }

        /// <summary>
        /// Looked up once in Awake. If no tagged object exists, every visibility call does nothing.
        /// </summary>
        private GameObject _mobileControlsRoot;
        private bool _gameplayStarted;

        private void Awake()
        {
            if (IsMobile)
            {
                QualitySettings.vSyncCount = 1;
                Application.targetFrameRate = 60;
            }

            _mobileControlsRoot = FindInactiveByTag("MobileWidget");
            MobileControlsRoot = _mobileControlsRoot;
            MobileControlsVisible = false;
            ApplyMobileControlsVisibility();
        }

        private void OnEnable()
        {
            GameplayInputGate.GameplayReadyChanged += OnGameplayReadyChanged;
        }

        private void OnDisable()
        {
            GameplayInputGate.GameplayReadyChanged -= OnGameplayReadyChanged;
        }

        private void Start()
        {
            // This covers gameplay that became ready before OnEnable subscribed, because that
            // change will not raise the event again.
            if (GameplayInputGate.IsGameplayReady)
            {
                OnGameplayReadyChanged(true);
            }
        }

        private void OnGameplayReadyChanged(bool ready)
        {
            if (!ready)
            {
                MobileControlsVisible = false;
                ApplyMobileControlsVisibility();
                return;
            }

            // Showing on ready happens once only. If a not-ready event later hides the controls,
            // they stay hidden on the next ready unless other code sets MobileControlsVisible.
            if (_gameplayStarted)
            {
                return;
            }

            _gameplayStarted = true;
            MobileControlsVisible = IsMobile;
            ApplyMobileControlsVisibility();
        }

        private void Update()
        {
            if (SuppressAutoSync)
            {
                return;
            }

            // Checking activeSelf each frame means a SetActive call on the root from elsewhere is
            // undone on the next frame.
            if (_mobileControlsRoot != null && _mobileControlsRoot.activeSelf != MobileControlsVisible)
            {
                ApplyMobileControlsVisibility();
            }
        }

        private void ApplyMobileControlsVisibility()
        {
            if (_mobileControlsRoot != null)
            {
                _mobileControlsRoot.SetActive(MobileControlsVisible);
            }
        }

        /// <summary>
        /// The hierarchy is walked by hand so that inactive objects can be found. Roots are visited
        /// in scene order, depth-first, and the first match wins.
        /// </summary>
        private static GameObject FindInactiveByTag(string tag)
        {
            Scene scene = SceneManager.GetActiveScene();
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                GameObject found = FindInactiveByTagRecursive(root.transform, tag);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static GameObject FindInactiveByTagRecursive(Transform current, string tag)
        {
            // A node is checked before its children, so a tagged parent takes precedence over any
            // tagged descendant.
            if (current.CompareTag(tag))
            {
                return current.gameObject;
            }

            for (int i = 0; i < current.childCount; i++)
            {
                GameObject found = FindInactiveByTagRecursive(current.GetChild(i), tag);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
