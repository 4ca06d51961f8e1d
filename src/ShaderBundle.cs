/*
 * Lazily opens one AssetBundle from an embedded resource chosen by platform and serves assets from
 * it. Load opens the bundle on its first call only, and a failure is kept as a null bundle, so
 * later calls return null without retrying. Unload releases the bundle with its loaded assets and
 * clears the flag, so the next Load opens it again.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ValheimVisuals
{
    /// <summary>
    /// Loads the embedded shader bundle, picking the Linux build on Linux players.
    /// </summary>
    internal static class ShaderBundle
    {
        private static AssetBundle _bundle;
        private static bool _attempted;

        public static T Load<T>(string asset) where T : UnityEngine.Object
        {
            if (!_attempted)
            {
                _attempted = true;
                _bundle = Open();
            }

            // A missing bundle and a missing asset name both give null.
            return _bundle != null ? _bundle.LoadAsset<T>(asset) : null;
        }

        private static AssetBundle Open()
        {
            string resource =
                Application.platform == RuntimePlatform.LinuxPlayer
                    ? "visuals-linux.bundle"
                    : "visuals.bundle";

            try
            {
                // The resource is looked up as "ValheimVisuals." followed by the bundle file name.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValheimVisuals." + resource))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("Missing embedded " + resource);
                    }

                    byte[] data = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked, so this loops until the
                    // buffer is full; a zero return first means a truncated stream and ends in the
                    // catch.
                    while (read < data.Length)
                    {
                        int n = stream.Read(data, read, data.Length - read);
                        if (n == 0)
                        {
                            throw new EndOfStreamException();
                        }

                        read += n;
                    }

                    return AssetBundle.LoadFromMemory(data);
                }
            }
            catch (Exception ex)
            {
                // Callers fall back (bilinear upscaling), so a missing bundle
                // only degrades the render and must never escape.
                VisualsPlugin.Log.LogWarning("[visuals] shader bundle unavailable: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Closes the bundle and lets the next Load re-open it.
        /// </summary>
        public static void Unload()
        {
            if (_bundle != null)
            {
                // Passing true also unloads assets already loaded from the bundle.
                _bundle.Unload(true);
            }

            _bundle = null;
            _attempted = false;
        }
    }
}
