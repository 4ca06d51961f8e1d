// Stand-in for another mod's public ownership surface (ValheimWater), written from the plugin's calls.
using System;

namespace ValheimWater
{
    public static class WaterOwnership
    {
        private static bool _surface;

        public static event Action Changed;

        public static bool Surface
        {
            get { return _surface; }
            set { _surface = value; Changed?.Invoke(); }
        }
    }
}
