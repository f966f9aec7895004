// Working replacement of BepInEx's KeyboardShortcut, written for this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A main key with modifier keys that must be held with it. Text form: the main key, then the
    /// modifiers, joined by " + ", e.g. "F1 + LeftControl"; an unset shortcut is "None".
    /// </summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));

        /// <summary>
        /// Reads "F1 + LeftControl". The main key is the first key that is not a modifier, so
        /// "LeftControl + F1" reads the same; "" and "None" give Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = (str ?? "").Split('+').Select(p => p.Trim()).Where(p => p.Length > 0)
                .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            if (keys.Length == 0) return Empty;
            KeyCode main = keys.FirstOrDefault(k => !IsModifier(k));
            if (keys.All(IsModifier)) main = keys[0];
            return new KeyboardShortcut(main, keys.Where(k => k != main).ToArray());
        }

        private static bool IsModifier(KeyCode k)
        {
            string n = k.ToString();
            return (n.StartsWith("Left") || n.StartsWith("Right"))
                && (n.EndsWith("Control") || n.EndsWith("Shift") || n.EndsWith("Alt") || n.EndsWith("Command") || n.EndsWith("Windows"));
        }

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
