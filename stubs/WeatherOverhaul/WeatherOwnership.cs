// Stand-in for another mod's public ownership surface (WeatherOverhaul), written from the plugin's calls.
using System;

namespace WeatherOverhaul
{
    public static class WeatherOwnership
    {
        private static bool _clouds;
        private static bool _reflectionProbes;

        public static event Action Changed;

        public static bool Clouds
        {
            get { return _clouds; }
            set { _clouds = value; Changed?.Invoke(); }
        }

        public static bool ReflectionProbes
        {
            get { return _reflectionProbes; }
            set { _reflectionProbes = value; Changed?.Invoke(); }
        }
    }
}
