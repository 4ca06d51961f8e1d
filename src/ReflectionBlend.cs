/*
 * Drives the game's reflection probe pair on its own schedule. Tick is called once per frame from
 * the ReflectionUpdate.Update prefix. On a new ReflectionUpdate, Start seeds render target A from
 * the current cubemap, creates a custom display probe and moves both game probes' volumes far
 * away. When the timer passes the interval, Render re-renders probe1 at the player's reference
 * position. When that render finishes, BeginBlend and Step cross-fade into it, ping-ponging
 * between targets A and B. Stop puts the probe centres back and writes the current probe, render
 * id and timer into the game's private fields, so its own update resumes from there.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimVisuals
{
    /// <summary>
    /// Smooth reflection refresh: takes over the game's probe pair, renders one probe on a fixed
    /// schedule and cross-fades the previous result into the new one on a display probe, so the
    /// environment reflection changes gradually instead of popping.
    /// </summary>
    internal static class ReflectionBlend
    {
        /// <summary>
        /// Probe centre offset far below the world, which takes the game's probes' volumes away
        /// from the scene.
        /// </summary>
        private static readonly Vector3 Away = new Vector3(0f, -100000f, 0f);
        private static readonly Vector3 FullSize = new Vector3(2000f, 1000f, 2000f);
        /// <summary>
        /// Accessors for the game's private fields. Start reads m_current, and Stop writes all
        /// three back.
        /// </summary>
        private static readonly AccessTools.FieldRef<ReflectionUpdate, ReflectionProbe> Current =
            AccessTools.FieldRefAccess<ReflectionUpdate, ReflectionProbe>("m_current");
        private static readonly AccessTools.FieldRef<ReflectionUpdate, int> RenderId =
            AccessTools.FieldRefAccess<ReflectionUpdate, int>("m_renderID");
        private static readonly AccessTools.FieldRef<ReflectionUpdate, float> Timer =
            AccessTools.FieldRefAccess<ReflectionUpdate, float>("m_updateTimer");

        private static bool _wanted;
        private static float _seconds = 1f;
        private static ReflectionUpdate _update;
        private static ReflectionProbe _render;
        private static ReflectionProbe _other;
        private static ReflectionProbe _display;
        private static Vector3 _renderCenter, _otherCenter;
        private static RenderTexture _a, _b, _shown, _from;
        private static bool _rendering, _blending, _snap;
        private static float _timer, _blendStart;
        private static Vector3 _renderedAt;
        private static int _renderId = -1;

        /// <summary>
        /// Count of cross-fades started. It only ever increases here.
        /// </summary>
        internal static int Blends;

        /// <summary>
        /// Reflections compares probes against this one so that it skips the display probe when
        /// changing resolutions.
        /// </summary>
        internal static ReflectionProbe Display => _display;

        internal static bool Active => _display != null;

        public static void Apply(bool on, float seconds)
        {
            _wanted = on;
            // A non-positive value falls back to 1 second. The value serves as both the refresh
            // interval and the blend duration.
            _seconds = seconds > 0f ? seconds : 1f;
            if (!on) Stop();
        }

        /// <summary>Runs one frame of the blended refresh; true when it replaced the game's update.</summary>
        internal static bool Tick(ReflectionUpdate update)
        {
            if (!_wanted) { Stop(); return false; }
            // A different ReflectionUpdate, such as one in a new scene, is first handed back via
            // Stop before the new one is taken over. If Start fails, the game's own update runs
            // that frame.
            if (update != _update)
            {
                Stop();
                if (!Start(update)) return false;
            }
            _timer += Time.deltaTime;
            if (_rendering && _render.IsFinishedRendering(_renderId))
            {
                _rendering = false;
                BeginBlend();
            }
            if (_blending) Step();
            // The timer is reset in Render but keeps running during the render and the blend. With
            // 1 second, the next render starts once both have finished and at least 1 second has
            // passed since the last render began.
            if (!_rendering && !_blending && _timer > _seconds) Render();
            return true;
        }

        /// <summary>Renders now and shows the result without a cross-fade.</summary>
        internal static bool RefreshNow(ReflectionUpdate update)
        {
            // Setting _snap makes Step jump straight to t = 1, so the next finished render
            // replaces the shown cubemap in one step. A render already in flight is reused, not
            // restarted.
            if (!_wanted || update != _update || _display == null) return false;
            _blending = false;
            _snap = true;
            if (!_rendering) Render();
            return true;
        }

        private static bool Start(ReflectionUpdate update)
        {
            if (update == null || update.m_probe1 == null || update.m_probe2 == null) return false;
            // The game may not have chosen a current probe yet, in which case probe1 is used.
            var current = Current(update) != null ? Current(update) : update.m_probe1;
            var currentTexture = current.texture as RenderTexture;
            // Casting to object tests for a plain null reference and bypasses UnityEngine.Object's
            // overloaded equality.
            if ((object)currentTexture == null || !(update.m_probe1.texture is RenderTexture)) return false;

            _update = update;
            _render = update.m_probe1;
            _other = update.m_probe2;
            if (!MakeTargets((RenderTexture)_render.texture)) { _update = null; return false; }

            // Blending the texture with itself at t = 0 copies it into A, so the display probe
            // starts out showing what the game showed.
            ReflectionProbe.BlendCubemap(currentTexture, currentTexture, 0f, _a);
            _shown = _a;

            var go = new GameObject("ValheimVisuals reflections");
            go.hideFlags = HideFlags.DontSave;
            go.transform.SetParent(update.transform, false);
            go.transform.position = current.transform.position;
            _display = go.AddComponent<ReflectionProbe>();
            _display.mode = ReflectionProbeMode.Custom;
            // A custom-mode probe with an empty culling mask never renders anything itself and
            // only presents customBakedTexture.
            _display.cullingMask = 0;
            _display.resolution = _render.resolution;
            _display.hdr = _render.hdr;
            _display.intensity = _render.intensity;
            _display.blendDistance = _render.blendDistance;
            _display.boxProjection = _render.boxProjection;
            _display.importance = 1;
            _display.size = FullSize;
            _display.center = Vector3.zero;
            _display.customBakedTexture = _shown;

            // Move the game's probes out of the way; the display probe is the one materials sample.
            _renderCenter = _render.center;
            _otherCenter = _other.center;
            _render.center = Away;
            _other.center = Away;

            _rendering = _blending = _snap = false;
            // Starting the timer at the interval makes the first Tick after Start request a render
            // straight away.
            _timer = _seconds;
            return true;
        }

        private static bool MakeTargets(RenderTexture like)
        {
            ReleaseTargets();
            var desc = like.descriptor;
            desc.autoGenerateMips = false;
            desc.useMipMap = true;
            desc.dimension = TextureDimension.Cube;
            _a = new RenderTexture(desc) { name = "ValheimVisuals reflections A", hideFlags = HideFlags.HideAndDontSave };
            _b = new RenderTexture(desc) { name = "ValheimVisuals reflections B", hideFlags = HideFlags.HideAndDontSave };
            // If either target fails to create, this returns false, and Start then clears _update
            // and gives up.
            return _a.Create() && _b.Create();
        }

        private static void Render()
        {
            var pos = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : _render.transform.position;
            pos += Vector3.up * _update.m_reflectionHeight;
            _render.transform.position = pos;
            _renderedAt = pos;
            _renderId = _render.RenderProbe();
            _rendering = true;
            _timer = 0f;
        }

        private static void BeginBlend()
        {
            var rendered = _render.texture as RenderTexture;
            if ((object)rendered == null) return;
            // The rendered cubemap no longer matches the targets, for example after a resolution
            // change. The targets are rebuilt and A is seeded with the new render, so this blend
            // runs between two copies of that render.
            if (rendered.width != _a.width || rendered.graphicsFormat != _a.graphicsFormat || rendered.mipmapCount != _a.mipmapCount)
            {
                if (!MakeTargets(rendered)) { Stop(); return; }
                _shown = _a;
                ReflectionProbe.BlendCubemap(rendered, rendered, 0f, _a);
                _display.customBakedTexture = _a;
                _display.resolution = _render.resolution;
            }
            _from = _shown;
            _blendStart = Time.time;
            _blending = true;
            // The display probe moves to where the new cubemap was captured.
            _display.transform.position = _renderedAt;
            Blends++;
        }

        private static void Step()
        {
            // Example with 1 second: 0.25 s into the blend gives t = 0.25, and the smoothstep
            // below turns that into 0.25·0.25·(3−0.5) = 0.156.
            float t = _snap ? 1f : Mathf.Clamp01((Time.time - _blendStart) / _seconds);
            if (t < 1f && (Time.frameCount & 1) == 1) return;   // blend every other frame until the last step
            t = t * t * (3f - 2f * t);
            // _from stays fixed for the whole blend, so every step reads it and writes into the
            // other target, and the source is never overwritten mid-fade.
            var target = _from == _a ? _b : _a;
            ReflectionProbe.BlendCubemap(_from, _render.texture, t, target);
            if (_display.customBakedTexture != target) _display.customBakedTexture = target;
            _shown = target;
            if (t >= 1f)
            {
                _blending = false;
                _snap = false;
            }
        }

        public static void Stop()
        {
            if (_update != null && _render != null)
            {
                _render.center = _renderCenter;
                if (_other != null) _other.center = _otherCenter;
                // Hands state back so the game's updater continues with the probe that this code
                // last rendered.
                Current(_update) = _render;
                if (_renderId >= 0) RenderId(_update) = _renderId;
                Timer(_update) = _timer;
            }
            // Destroyed immediately rather than at the end of the frame, so the display probe is
            // gone as soon as Stop returns.
            if (_display != null) Object.DestroyImmediate(_display.gameObject);
            _display = null;
            _update = null;
            _other = null;
            _render = null;
            _renderId = -1;
            _rendering = _blending = _snap = false;
            _shown = null;
            _from = null;
            ReleaseTargets();
        }

        private static void ReleaseTargets()
        {
            if (_a != null) { _a.Release(); Object.Destroy(_a); }
            if (_b != null) { _b.Release(); Object.Destroy(_b); }
            _a = null;
            _b = null;
        }
    }
}
