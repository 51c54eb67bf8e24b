/*
 * A plain stand-in for the engine's types that the mod touches, not the engine's code: a laid-out
 * element, and a component that runs coroutines one step a frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A laid-out element; the stand-in only keeps whether it takes input.</summary>
    public class RectTransform
    {
        public bool IsInteractable { get; set; } = true;
    }

    public class MonoBehaviour
    {
        private readonly List<IEnumerator> _routines = new List<IEnumerator>();

        public bool isActiveAndEnabled { get; set; }

        /// <summary>Runs the routine to its first yield; <see cref="RunFrame"/> resumes it.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) _routines.Add(routine);
        }

        /// <summary>One frame: resumes every running routine once, dropping those that end.</summary>
        public void RunFrame()
        {
            foreach (var routine in _routines.ToList())
                if (!routine.MoveNext()) _routines.Remove(routine);
        }
    }
}
