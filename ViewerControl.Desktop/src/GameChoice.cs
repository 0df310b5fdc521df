/*
 * Mutable record for one pickable game; the picker assigns Tilt before tiles draw.
 */
using System;
namespace ViewerControl.Desktop
{
    internal sealed class GameChoice
    {
        public int Index;
        public string Title;
        public string Short;
        public string Key;
        public bool Current;
        public float Tilt;
    }
}
