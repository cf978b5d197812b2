// Stand-in for Unity's Input System package (UnityEngine.InputSystem), which no registry serves:
// one keyboard, whose keys the start program presses for a frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        private readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();

        private Keyboard()
        {
            foreach (string name in new[] { "f8", "e", "p", "n", "b", "minus", "equals", "numpadMinus", "numpadPlus" })
                keys[name] = new KeyControl();
        }

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl f8Key => keys["f8"];
        public KeyControl eKey => keys["e"];
        public KeyControl pKey => keys["p"];
        public KeyControl nKey => keys["n"];
        public KeyControl bKey => keys["b"];
        public KeyControl minusKey => keys["minus"];
        public KeyControl equalsKey => keys["equals"];
        public KeyControl numpadMinusKey => keys["numpadMinus"];
        public KeyControl numpadPlusKey => keys["numpadPlus"];

        /// <summary>
        /// Stand-in only: presses the key for the next frame; false if this keyboard has no such key.
        /// </summary>
        public bool Press(string name)
        {
            if (!keys.TryGetValue(name, out KeyControl key))
                return false;

            key.pressedFrame = Time.frameCount + 1;
            return true;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal int pressedFrame = -1;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
}
