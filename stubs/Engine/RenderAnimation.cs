// Stand-in for the Unity engine: Animator (it keeps its parameters; nothing is animated) and
// UnityEngine.Animations.Rigging's ChainIKConstraint.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private readonly HashSet<string> triggers = new HashSet<string>();

        /// <summary>
        /// Any name is stored here, while Unity logs a warning for a parameter its controller
        /// lacks.
        /// </summary>
        public void SetBool(string name, bool value) => bools[name] = value;
        public void SetTrigger(string name) => triggers.Add(name);
        public void ResetTrigger(string name) => triggers.Remove(name);
    }
}

namespace UnityEngine.Animations.Rigging
{
    public struct ChainIKConstraintData
    {
        public Transform target { get; set; }
    }

    public class ChainIKConstraint : MonoBehaviour
    {
        public float weight { get; set; } = 1f;
        public ChainIKConstraintData data { get; set; }
    }
}
