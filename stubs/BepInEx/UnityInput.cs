// Stand-in for BepInEx's UnityInput: the input system the plug-in reads, backed by the stand-in keyboard and mouse.
using UnityEngine;

namespace BepInEx
{
    public interface IInputSystem
    {
        Vector3 mousePosition { get; }
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new LegacyInput();

        /// <summary>Reads UnityEngine.Input, as BepInEx does when the old input manager is active.</summary>
        private sealed class LegacyInput : IInputSystem
        {
            public Vector3 mousePosition => Input.mousePosition;
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        }
    }
}
