// Stand-in for BepInEx's KeyboardShortcut: a main key plus modifier keys, stored in the config as "Main + Mod + Mod".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] modifiers;

        /// <summary>A shortcut without a main key has no modifiers either (it is Empty).</summary>
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = mainKey == KeyCode.None || modifiers == null
                ? Array.Empty<KeyCode>()
                : modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => Array.AsReadOnly(modifiers ?? Array.Empty<KeyCode>());

        /// <summary>Key names joined by " + ", the main key first; Empty gives "".</summary>
        public string Serialize()
        {
            if (MainKey == KeyCode.None)
            {
                return "";
            }
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        /// <summary>Reads the file form; text that is not a list of KeyCode names gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text) => TryDeserialize(text, out var shortcut) ? shortcut : Empty;

        internal static bool TryDeserialize(string text, out KeyboardShortcut shortcut)
        {
            shortcut = Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            var keys = new List<KeyCode>();
            foreach (var token in text.Split('+'))
            {
                if (!ConfigValues.TryParseName(typeof(KeyCode), token.Trim(), out object key))
                {
                    return false;
                }
                keys.Add((KeyCode)key);
            }
            shortcut = new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            return true;
        }

        public override string ToString() => Serialize();

        /// <summary>Same main key and the same set of modifiers, in any order.</summary>
        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && new HashSet<KeyCode>(Modifiers).SetEquals(other.Modifiers);
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (var modifier in Modifiers)
            {
                hash ^= (int)modifier * 397;
            }
            return hash;
        }
    }
}
