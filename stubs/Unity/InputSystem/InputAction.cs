// Stand-in for Unity Input System's InputAction and InputBinding (the binding paths only).
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string path;

        /// <summary>
        /// Always path here; Unity gives overridePath when one is set.
        /// </summary>
        public string effectivePath => path;
    }

    public sealed class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();

        public IReadOnlyList<InputBinding> bindings => _bindings;

        public InputAction(string name = null, string binding = null)
        {
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(new InputBinding { path = binding });
        }
    }
}
