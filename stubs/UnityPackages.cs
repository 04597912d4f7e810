// Stand-in for the engine's packages that the plug-ins use (part of the host, not rebuilt): the
// Input System's keyboard, the render pipeline's volumes, HDRP's light, camera and fog components,
// and Netcode's network manager and objects. They hold the state that the plug-ins set and read;
// nothing is rendered and no network is opened.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        NumpadPlus, NumpadMinus, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public sealed class Keyboard
    {
        readonly HashSet<Key> pressedNextFrame = new HashSet<Key>();
        HashSet<Key> pressedThisFrame = new HashSet<Key>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => new KeyControl { wasPressedThisFrame = pressedThisFrame.Contains(key) };

        // Host-facing: the key goes down during the next frame.
        public void Press(Key key) => pressedNextFrame.Add(key);

        internal void BeginFrame()
        {
            pressedThisFrame = new HashSet<Key>(pressedNextFrame);
            pressedNextFrame.Clear();
        }
    }
}

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value { get; set; }
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public sealed class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value) { this.value = value; }
    }

    public class VolumeComponent : ScriptableObject { }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var component = CreateInstance<T>();
            foreach (var parameter in typeof(T).GetFields().Select(field => field.GetValue(component)).OfType<VolumeParameter>()) parameter.overrideState = overrides;
            components.Add(component);
            return component;
        }
    }

    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(true);
        public BoolParameter enableVolumetricFog = new BoolParameter(true);
    }

    public sealed class LocalVolumetricFog : MonoBehaviour { }

    public sealed class HDAdditionalLightData : MonoBehaviour
    {
        public bool shadowsEnabled { get; private set; } = true;
        public bool affectsVolumetric { get; set; } = true;
        public float volumetricDimmer { get; set; } = 1f;
        public float fadeDistance { get; set; } = 10000f;
        public float range { get; set; } = 10f;
        public void EnableShadows(bool enabled) => shadowsEnabled = enabled;
    }

    public sealed class HDAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask = -1;
    }
}

namespace Unity.Netcode
{
    using UnityEngine;

    public sealed class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }

        void Awake() { Singleton = this; }

        // Host-facing: starts a host, which spawns every network object already placed in the scene.
        public bool StartHost()
        {
            // In this stub StartHost always returns true and spawns the scene's objects again even
            // when a host is already listening, while Netcode's StartHost returns false when an
            // instance is already running.
            IsListening = IsServer = true;
            foreach (var networkObject in FindObjectsOfType<NetworkObject>()) networkObject.Spawn();
            return true;
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }
        /// <summary>
        /// Spawn here only sets the flag: destroyWithScene is ignored and nothing is checked, while
        /// Netcode throws when the manager is not listening, when the caller is not the server, or
        /// when the object is already spawned.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => IsSpawned = true;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton && NetworkManager.Singleton.IsServer;
        public bool IsSpawned => GetComponent<NetworkObject>() is NetworkObject networkObject && networkObject.IsSpawned;
    }
}
