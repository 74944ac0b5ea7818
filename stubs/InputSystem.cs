// Stand-in for Unity's Input System (UnityEngine.InputSystem), not the package itself: a keyboard whose keys the host presses for one frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// Made by the host.
        /// </summary>
        public static Keyboard current { get; set; }

        /// <summary>
        /// The keys that the host pressed in this frame.
        /// </summary>
        public readonly HashSet<Key> pressedThisFrame = new HashSet<Key>();

        public KeyControl this[Key key]
        {
            get { return new KeyControl(pressedThisFrame.Contains(key)); }
        }

        public KeyControl escapeKey
        {
            get { return this[Key.Escape]; }
        }
    }

    public sealed class KeyControl
    {
        internal KeyControl(bool wasPressedThisFrame)
        {
            this.wasPressedThisFrame = wasPressedThisFrame;
        }

        public bool wasPressedThisFrame { get; }
    }
}
