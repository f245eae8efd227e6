// Stand-in for the Unity engine's widgets (UnityEngine.UI and TextMeshPro's TMPro), not their code:
// the members that the launcher sets and the start reads.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Button : Component
    {
    }

    public class Slider : Component
    {
        /// <summary>
        /// Unlike Unity's, not clamped to minValue..maxValue.
        /// </summary>
        public float value;
        public float minValue;
        public float maxValue;
    }
}

namespace TMPro
{
    public class TMP_Text : Component
    {
        public string text = "";
        public Color color;
    }
}
