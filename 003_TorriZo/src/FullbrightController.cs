using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace TorriZo
{
    /// <summary>
    /// Client-side "fullbright" for Lethal Company (HDRP).
    ///
    /// Parents an always-on point light to the camera the local player is
    /// looking through: the gameplay camera normally, and the spectate camera
    /// while dead. Nothing is shown to other players.
    ///
    /// Brightness is a level scale: level 0 = the normal game look (the light
    /// is turned off), and levels 1..N ramp the light geometrically from
    /// Level1Intensity up to MaxIntensity.
    ///
    /// Fog is always removed: RenderSettings fog is switched off, a global
    /// high-priority Volume overrides HDRP fog off, and every
    /// LocalVolumetricFog found in the scene is disabled.
    /// </summary>
    internal class FullbrightController : MonoBehaviour
    {
        // Current + last non-zero brightness level (0..Levels).
        private int _level;
        /// <summary>
        /// A value of 0 means no non-zero level has been used yet; the toggle then goes to level 1.
        /// </summary>
        private int _lastLevel;

        // The fullbright light object, parented under a camera.
        private GameObject _lightObj;
        private Light _light;
        private HDAdditionalLightData _hdLight;

        // The camera the light is currently attached to.
        private Camera _attachedCam;

        // Global fog override volume.
        private GameObject _fogObj;
        private Volume _fogVolume;

        // On-screen status message.
        private string _msg;
        private const float MsgDuration = 2f;
        // Unscaled time at which the message was set.
        private float _msgTime = -100f;
        private GUIStyle _style;

        // LocalVolumetricFog scan cadence.
        private float _nextFogScan;
        private LocalVolumetricFog[] _localFogs;
        private bool _fogErrLogged;

        /// <summary>Fullbright is active whenever the level is above 0.</summary>
        private bool Active => _level > 0;

        private void Start()
        {
            // Saved levels are clamped to the current Levels, so lowering Levels in the file never
            // starts the session above the top level.
            int maxLevel = Mathf.Max(1, Plugin.Levels.Value);
            if (Plugin.RememberChanges.Value)
            {
                _level = Mathf.Clamp(Plugin.Level.Value, 0, maxLevel);
                _lastLevel = Mathf.Clamp(Plugin.LastLevel.Value, 0, maxLevel);
            }
            else
            {
                // Session-only: start at the normal game look.
                _level = 0;
                _lastLevel = 0;
            }

            CreateFogVolume();
        }

        /// <summary>
        /// Light intensity for the current level, interpolated geometrically
        /// between Level1Intensity (level 1) and MaxIntensity (level
        /// Levels). 0 at level 0, which is the off state.
        /// </summary>
        private float CurrentIntensity()
        {
            int max = Mathf.Max(1, Plugin.Levels.Value);
            if (_level <= 0) return 0f;
            // lo is at least 1, so hi / lo never divides by zero, and hi is at least lo, so the
            // ramp never falls.
            float lo = Mathf.Max(1f, Plugin.Level1Intensity.Value);
            float hi = Mathf.Max(lo, Plugin.MaxIntensity.Value);
            // A single non-zero level would make max - 1 zero in the division below.
            if (max == 1) return hi; // only one non-zero level
            float t = (Mathf.Clamp(_level, 1, max) - 1f) / (max - 1f);
            // With the defaults (133, 100000, 20 levels), level 1 gives 133 and level 20 gives
            // 100000. Each step multiplies by about (100000/133)^(1/19), roughly 1.42, so level 2
            // is about 188.
            return lo * Mathf.Pow(hi / lo, t);
        }

        // Looked up once per frame and passed into the other methods.
        private static PlayerControllerB LocalPlayer()
        {
            var gnm = GameNetworkManager.Instance;
            return gnm != null ? gnm.localPlayerController : null;
        }

        /// <summary>
        /// The camera the player is currently looking through: the spectate
        /// camera while dead (if there is one), otherwise the player's own
        /// gameplay camera.
        /// </summary>
        private static Camera TargetCamera(PlayerControllerB local)
        {
            if (local == null) return null;
            if (local.isPlayerDead)
            {
                var round = StartOfRound.Instance;
                if (round != null && round.spectateCamera != null) return round.spectateCamera;
            }
            // A dead player with no spectate camera falls back to the gameplay camera.
            return local.gameplayCamera;
        }

        /// <summary>True while typing in chat or navigating a terminal/menu.</summary>
        private static bool InputBlocked(PlayerControllerB local)
        {
            if (local == null) return false;
            if (local.isTypingChat || local.inTerminalMenu) return true;
            var qmm = local.quickMenuManager;
            if (qmm != null && qmm.isMenuOpen) return true;
            return false;
        }

        private static bool Pressed(Keyboard kb, Key key)
        {
            // An unbound key (None) never fires, and any exception from the keyboard indexer
            // counts as not pressed.
            if (key == Key.None) return false;
            try { return kb[key].wasPressedThisFrame; }
            catch { return false; }
        }

        private void Update()
        {
            var local = LocalPlayer();
            // Input is handled first so the light reflects this frame's level.
            HandleInput(local);
            UpdateLight(local);
            KillFog(local);
        }

        // Remove fog again after all normal updates have run.
        private void LateUpdate()
        {
            // Running again in LateUpdate turns fog back off after any other Update this frame
            // turned it on.
            KillFog(LocalPlayer());
        }

        /// <summary>
        /// Fog is always off:
        ///  1. RenderSettings.fog is switched off.
        ///  2. The global fog override volume is kept enabled at weight 1 and
        ///     priority 100000, on a layer the current cameras test.
        ///  3. LocalVolumetricFog components (searched for every 0.25s) are
        ///     disabled every call.
        /// Any error is logged once and otherwise ignored.
        /// </summary>
        private void KillFog(PlayerControllerB local)
        {
            try
            {
                if (RenderSettings.fog) RenderSettings.fog = false;

                // A Unity-destroyed volume compares equal to null, so it is rebuilt. If creation
                // failed, it is retried on every call.
                if (_fogVolume == null) CreateFogVolume();
                if (_fogVolume != null)
                {
                    _fogVolume.weight = 1f;
                    _fogVolume.priority = 100000f;
                    if (!_fogObj.activeSelf) _fogObj.SetActive(true);
                    if (!_fogVolume.enabled) _fogVolume.enabled = true;
                    MatchVolumeLayer(TargetCamera(local));
                    // The layer stays unless it is missing from a camera's mask, so the target
                    // camera and the main camera are each checked in turn.
                    MatchVolumeLayer(Camera.main);
                }

                // The search runs at most every 0.25s; only the gathered list
                // is cached between scans.
                if (Time.unscaledTime >= _nextFogScan)
                {
                    _nextFogScan = Time.unscaledTime + 0.25f;
                    // Passing true also finds fog on inactive objects, so it is already disabled
                    // when those objects activate.
                    _localFogs = FindObjectsOfType<LocalVolumetricFog>(true);
                }
                if (_localFogs != null)
                {
                    for (int i = 0; i < _localFogs.Length; i++)
                    {
                        var f = _localFogs[i];
                        // The cached array can hold objects destroyed since the last scan; the
                        // null check skips them.
                        if (f != null && f.enabled) f.enabled = false;
                    }
                }
            }
            catch (Exception e)
            {
                if (!_fogErrLogged)
                {
                    // KillFog runs twice per frame, so only the first error is logged to avoid
                    // flooding the log.
                    _fogErrLogged = true;
                    Plugin.Log.LogWarning("Fog removal error: " + e.Message);
                }
            }
        }

        private void HandleInput(PlayerControllerB local)
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            // Only when the game window is focused (so ALT+TAB doesn't change light)
            if (!Application.isFocused) return;
            // Don't act while the player's typing in chat or a menu (e.g. a
            // terminal) — the 'N' in chat would otherwise toggle the light.
            if (InputBlocked(local)) return;

            int max = Mathf.Max(1, Plugin.Levels.Value);
            bool stateChanged = false;

            // Toggle: normal game look (0) <-> last level.
            if (Pressed(kb, Plugin.ToggleKey.Value))
            {
                if (_level > 0)
                {
                    _lastLevel = _level;
                    _level = 0;
                }
                else
                {
                    // The remembered level is clamped in case Levels was lowered after it was
                    // saved.
                    _level = _lastLevel > 0 ? Mathf.Min(_lastLevel, max) : 1;
                }
                stateChanged = true;
            }

            // Brighter (also numpad +).
            if (Pressed(kb, Plugin.BrighterKey.Value) || Pressed(kb, Key.NumpadPlus))
            {
                _level = Mathf.Min(max, _level + 1);
                stateChanged = true;
            }

            // Dimmer, down to 0 = normal game look (also numpad -).
            if (Pressed(kb, Plugin.DimmerKey.Value) || Pressed(kb, Key.NumpadMinus))
            {
                _level = Mathf.Max(0, _level - 1);
                stateChanged = true;
            }

            if (!stateChanged) return;

            // Keep the last non-zero level so the toggle key can restore it.
            if (_level > 0) _lastLevel = _level;

            // Only persist when RememberChanges is on.
            if (Plugin.RememberChanges.Value)
            {
                // Each assignment can write the file when the config's SaveOnConfigSet is on.
                Plugin.Level.Value = _level;
                Plugin.LastLevel.Value = _lastLevel;
            }

            _msg = Active
                ? $"Fullbright ON — level {_level}/{max}"
                : "Fullbright: normal (game default)";
            _msgTime = Time.unscaledTime;
            Plugin.Log.LogInfo(_msg);
        }

        private void UpdateLight(PlayerControllerB local)
        {
            // Level 0 = normal game look: the fullbright light is deactivated.
            var cam = Active ? TargetCamera(local) : null;
            // This is null when the level is 0 or when there is no local player or camera. The
            // light is deactivated, not destroyed, so it can be reused.
            if (cam == null)
            {
                if (_lightObj != null) _lightObj.SetActive(false);
                return;
            }

            // A light parented to a camera is destroyed along with that camera; the Unity null
            // check then rebuilds it here.
            if (_lightObj == null) CreateLight();

            // Re-attach when the camera changes (entering/leaving spectating, etc.).
            if (_attachedCam != cam || _lightObj.transform.parent != cam.transform)
            {
                // Passing false and then zeroing the local transform puts the light exactly at the
                // camera's origin.
                _lightObj.transform.SetParent(cam.transform, false);
                _lightObj.transform.localPosition = Vector3.zero;
                _lightObj.transform.localRotation = Quaternion.identity;
                _attachedCam = cam;
            }
            if (!_lightObj.activeSelf) _lightObj.SetActive(true);

            // Re-apply every frame when changed: intensity moves as you
            // change levels, and range follows the config.
            float intensity = CurrentIntensity();
            float range = Plugin.Range.Value;
            if (!Mathf.Approximately(_light.intensity, intensity)) _light.intensity = intensity;
            if (!Mathf.Approximately(_light.range, range))
            {
                _light.range = range;
                // The HDRP light data's range is kept in step with Light.range.
                if (_hdLight != null) _hdLight.range = range;
            }
        }

        private void CreateLight()
        {
            _lightObj = new GameObject("TorriZoLight");
            // The light stays inactive until it is parented, so it never lights the scene from the
            // world origin.
            _lightObj.SetActive(false); // activated once positioned on a camera

            _light = _lightObj.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
            _light.color = Color.white;
            _light.range = Plugin.Range.Value;

            _hdLight = _lightObj.AddComponent<HDAdditionalLightData>();
            try
            {
                // A failure here only loses these HDRP options; the point light still works with
                // their defaults.
                _hdLight.EnableShadows(false);
                _hdLight.affectsVolumetric = false; // don't light the fog either
                _hdLight.volumetricDimmer = 0f;
                _hdLight.fadeDistance = 100000f;
                _hdLight.range = Plugin.Range.Value;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't set HDRP light options: " + e.Message);
            }

            _light.intensity = CurrentIntensity();
            // Clearing the attached camera makes the next UpdateLight parent the light even if it
            // is the same camera.
            _attachedCam = null; // force re-parent on next UpdateLight
        }

        /// <summary>
        /// Creates one invisible global Volume whose Fog profile overrides
        /// both fog and volumetric fog to off. KillFog keeps it enabled and
        /// raises its priority every frame.
        /// </summary>
        private void CreateFogVolume()
        {
            try
            {
                _fogObj = new GameObject("TorriZoFogVolume");
                DontDestroyOnLoad(_fogObj);
                _fogObj.hideFlags = HideFlags.HideAndDontSave;

                _fogVolume = _fogObj.AddComponent<Volume>();
                _fogVolume.isGlobal = true;
                // This is only a starting value; KillFog raises it to 100000 on every call.
                _fogVolume.priority = 1000f;
                _fogVolume.weight = 1f;

                var profile = ScriptableObject.CreateInstance<VolumeProfile>();
                // With overrides false, only the two parameters overridden below take effect, and
                // every other Fog setting falls through to lower-priority volumes.
                var fog = profile.Add<Fog>(overrides: false);
                fog.enabled.Override(false);
                fog.enableVolumetricFog.Override(false);
                _fogVolume.sharedProfile = profile;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Fog override unavailable: " + e.Message);
                _fogVolume = null;
            }
        }

        /// <summary>
        /// Puts the fog volume on a layer included in the camera's HDRP
        /// volume layer mask: if its current layer isn't in the mask, the
        /// lowest layer that is gets used.
        /// </summary>
        private void MatchVolumeLayer(Camera cam)
        {
            if (_fogObj == null || cam == null) return;
            var data = cam.GetComponent<HDAdditionalCameraData>();
            if (data == null) return;
            // For example, if the volume is on layer 0 and the mask is 0b1000, it moves to layer
            // 3. If the mask is 0, the layer is left unchanged.
            int mask = data.volumeLayerMask.value;
            int bit = 1 << _fogObj.layer;
            if ((mask & bit) != 0) return; // unchanged fast path
            for (int i = 0; i < 32; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    _fogObj.layer = i;
                    break;
                }
            }
        }

        private void OnGUI()
        {
            if (!Plugin.ShowFeedback.Value) return;
            if (string.IsNullOrEmpty(_msg)) return;
            float age = Time.unscaledTime - _msgTime; // immune to Time.timeScale (pause)
            if (age > MsgDuration) return;

            // Hold fully visible for 1.5s, then fade out over the last 0.5s.
            float fade = age < 1.5f ? 1f : Mathf.Clamp01((MsgDuration - age) / 0.5f);

            // GUI.skin can only be read inside OnGUI, so the style is built here on first use. Its
            // font size is fixed from the screen height at that moment; 1080 / 40 gives 27.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(18, Screen.height / 40),
                    fontStyle = FontStyle.Bold
                };
            }

            var rect = new Rect(0f, Screen.height * 0.12f, Screen.width, 40f);
            var prev = GUI.color;

            // Black drop shadow (2px down-right) so the message stays readable.
            GUI.color = new Color(0f, 0f, 0f, 0.8f * fade);
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), _msg, _style);

            GUI.color = new Color(1f, 0.95f, 0.6f, fade);
            GUI.Label(rect, _msg, _style);
            // GUI.color is global, so it is restored to avoid tinting later OnGUI drawing.
            GUI.color = prev;
        }

        private void OnDestroy()
        {
            // The light lives under a camera, not under this object, and the fog object is kept
            // across loads separately, so both are destroyed explicitly.
            if (_lightObj != null) Destroy(_lightObj);
            if (_fogObj != null) Destroy(_fogObj);
        }
    }
}
