// Stand-in for the Unity engine's UI module: the members that src/ calls.
using System;

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
    }

    // As Unity's slider does, value is kept between 0 and maxValue.
    public class Slider : Component
    {
        private float Value;
        public float maxValue = 1;

        public float value
        {
            get => Value;
            set => Value = Math.Clamp(value, 0, maxValue);
        }
    }

    /// <summary>
    /// No onClick here, unlike Unity's Button.
    /// </summary>
    public class Button : Behaviour
    {
    }
}
