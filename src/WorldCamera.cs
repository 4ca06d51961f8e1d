using UnityEngine;

namespace ValheimVisuals
{
    /// <summary>The game's camera effects on the main camera.</summary>
    internal static class WorldCamera
    {
        /// <summary>The CameraEffects on <see cref="Camera.main"/>, null where there is none.</summary>
        public static CameraEffects Effects
        {
            get
            {
                Camera cam = Camera.main;
                return cam != null ? cam.GetComponent<CameraEffects>() : null;
            }
        }
    }
}
