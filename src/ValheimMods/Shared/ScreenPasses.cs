/*
 * Shares the main camera and sun among several screen effects. Each ScreenPass owns command
 * buffers tied to camera or sun-light events, plus an optional per-frame callback. ScreenPasses
 * keeps the enabled passes sorted by Order and hooks Camera.onPreCull. There it attaches their
 * buffers to the main camera and the sun when they are not attached or have changed, sets shared
 * ray and view globals, then calls each pass's Frame. Enable and Disable detach everything, so the
 * next cull reattaches in the new order. A pass must be registered before enabling, because
 * detaching removes buffers only for registered passes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMods.Shared {

    internal sealed class ScreenPass {

        public readonly string Name;

        // Lower runs first among everything registered at the same place.
        public readonly int Order;

        // Called once per frame for the main camera; set it before Enable.
        public Action<Camera, Light> Frame;

        /// <summary>
        /// Kept in creation order; Attach adds them in this order, which sets their order when
        /// several share one event.
        /// </summary>
        public readonly List<KeyValuePair<CameraEvent, CommandBuffer>> CameraBuffers = new List<KeyValuePair<CameraEvent, CommandBuffer>>();
        public readonly List<KeyValuePair<LightEvent, CommandBuffer>> SunBuffers = new List<KeyValuePair<LightEvent, CommandBuffer>>();

        public ScreenPass(string name, int order) {
            Name = name;
            Order = order;
        }

        public CommandBuffer OnCamera(CameraEvent at) {
            // Each call makes a new buffer, so a pass may hold several at the same event.
            var commands = new CommandBuffer {
                name = Owner + " " + Name,
            };
            CameraBuffers.Add(new KeyValuePair<CameraEvent, CommandBuffer>(at, commands));
            return commands;
        }

        public CommandBuffer OnSun(LightEvent at) {
            var commands = new CommandBuffer {
                name = Owner + " " + Name,
            };
            SunBuffers.Add(new KeyValuePair<LightEvent, CommandBuffer>(at, commands));
            return commands;
        }

        // Called by the owner's Shutdown, after Unregister.
        public void Release() {
            foreach (var pair in CameraBuffers) {
                pair.Value.Release();
            }
            foreach (var pair in SunBuffers) {
                pair.Value.Release();
            }
            CameraBuffers.Clear();
            SunBuffers.Clear();
        }

        /// <summary>
        /// The assembly's name, used as the prefix of every buffer name so each reads as the
        /// assembly name followed by the pass name.
        /// </summary>
        static readonly string Owner = typeof(ScreenPass).Assembly.GetName().Name;
    }

    internal static class ScreenPasses {

        private static readonly int RayBl = Shader.PropertyToID("_VV_RayBL");
        private static readonly int RayBr = Shader.PropertyToID("_VV_RayBR");
        private static readonly int RayTl = Shader.PropertyToID("_VV_RayTL");
        private static readonly int RayTr = Shader.PropertyToID("_VV_RayTR");

        // World to view space, with Z flipped.
        private static readonly int WorldToView = Shader.PropertyToID("_VV_WorldToView");

        // tan(fov/2) horizontal and vertical, plus the target's pixel dimensions.
        private static readonly int TanHalf = Shader.PropertyToID("_VV_TanHalf");

        // A shader that wants the direction to the sun takes this.
        private static readonly int SunDir = Shader.PropertyToID("_VV_SunDir");

        /// <summary>
        /// Active holds the enabled passes sorted by Order, whose buffers Attach adds. Known holds
        /// every registered pass, whose buffers Detach removes.
        /// </summary>
        private static readonly List<ScreenPass> Active = new List<ScreenPass>();
        private static readonly List<ScreenPass> Known = new List<ScreenPass>();
        private static bool _hooked;
        private static bool _attached;
        private static Camera _camera;
        private static Light _sun;
        /// <summary>
        /// True only if Attach turned the depth texture on, so Detach turns it off only in that
        /// case.
        /// </summary>
        private static bool _addedDepth;

        /// <summary>
        /// Reused each frame by SetGlobals.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static readonly Matrix4x4 FlipZ = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));

        public static void Enable(ScreenPass pass) {
            if (Active.Contains(pass)) {
                return;
            }
            Active.Add(pass);
            // List.Sort is not stable, so passes with equal Order may run in either order.
            Active.Sort((left, right) => left.Order.CompareTo(right.Order));
            // Detaching forces the next OnPreCull to reattach with the new pass in its sorted
            // place.
            Detach();
            if (!_hooked) {
                Camera.onPreCull += OnPreCull;
                _hooked = true;
            }
        }

        public static void Disable(ScreenPass pass) {
            if (!Active.Remove(pass)) {
                return;
            }
            Detach();
            // The hook is dropped once no pass is enabled.
            if (Active.Count == 0 && _hooked) {
                Camera.onPreCull -= OnPreCull;
                _hooked = false;
            }
        }

        private static void OnPreCull(Camera cam) {
            if (cam == null || cam != Camera.main) {
                return;
            }
            var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // Passes need the zone system, the environment's sun and deferred shading. Otherwise
            // the buffers come off until all three are present.
            if (ZoneSystem.instance == null || sun == null || cam.actualRenderingPath != RenderingPath.DeferredShading) {
                Detach();
                return;
            }
            // A new main camera or sun moves the buffers over to it.
            if (!_attached || cam != _camera || sun != _sun) {
                Detach();
                Attach(cam, sun);
            }
            SetGlobals(cam, sun);
            foreach (var pass in Active) {
                if (pass.Frame != null) {
                    pass.Frame(cam, sun);
                }
            }
        }

        private static void SetGlobals(Camera cam, Light sun) {
            // Corners at distance 1 come back as bottom-left, top-left, top-right, bottom-right in
            // camera space. TransformVector turns them into world directions without adding the
            // camera's position.
            cam.CalculateFrustumCorners(new Rect(0f, 0f, 1f, 1f), 1f, Camera.MonoOrStereoscopicEye.Mono, Corners);
            var cameraTransform = cam.transform;
            Shader.SetGlobalVector(RayBl, cameraTransform.TransformVector(Corners[0]));
            Shader.SetGlobalVector(RayTl, cameraTransform.TransformVector(Corners[1]));
            Shader.SetGlobalVector(RayTr, cameraTransform.TransformVector(Corners[2]));
            Shader.SetGlobalVector(RayBr, cameraTransform.TransformVector(Corners[3]));
            // Unity's view matrix looks down -Z; the flip makes distances in front of the camera
            // positive.
            Shader.SetGlobalMatrix(WorldToView, FlipZ * cam.worldToCameraMatrix);
            // Example: fov 60 and aspect 16:9 give tan 30° ≈ 0.577 vertically and ≈ 1.026
            // horizontally.
            float tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            Shader.SetGlobalVector(TanHalf, new Vector4(
                tanHalf * cam.aspect,
                tanHalf,
                cam.pixelWidth,
                cam.pixelHeight
            ));
            Shader.SetGlobalVector(SunDir, -sun.transform.forward);
        }

        private static void Attach(Camera cam, Light sun) {
            _camera = cam;
            _sun = sun;
            _addedDepth = (cam.depthTextureMode & DepthTextureMode.Depth) == 0;
            cam.depthTextureMode |= DepthTextureMode.Depth;
            foreach (var pass in Active) {
                foreach (var at in pass.CameraBuffers) {
                    cam.AddCommandBuffer(at.Key, at.Value);
                }
                foreach (var at in pass.SunBuffers) {
                    sun.AddCommandBuffer(at.Key, at.Value);
                }
            }
            _attached = true;
        }

        private static void Detach() {
            if (_camera != null) {
                // Uses Known rather than Active because Disable removes a pass from Active before
                // calling this. Its buffers would otherwise stay attached.
                foreach (var pass in AllKnown()) {
                    foreach (var at in pass.CameraBuffers) {
                        _camera.RemoveCommandBuffer(at.Key, at.Value);
                    }
                }
                if (_addedDepth) {
                    _camera.depthTextureMode &= ~DepthTextureMode.Depth;
                }
            }
            if (_sun != null) {
                foreach (var pass in AllKnown()) {
                    foreach (var at in pass.SunBuffers) {
                        _sun.RemoveCommandBuffer(at.Key, at.Value);
                    }
                }
            }
            _camera = null;
            _sun = null;
            _addedDepth = false;
            _attached = false;
        }

        public static void Register(ScreenPass pass) {
            if (!Known.Contains(pass)) {
                Known.Add(pass);
            }
        }

        public static void Unregister(ScreenPass pass) {
            // Disable returns early for an inactive pass without detaching, so Detach is called
            // here too. It runs while the pass is still in Known, so its buffers are removed.
            Disable(pass);
            Detach();
            Known.Remove(pass);
        }

        private static IEnumerable<ScreenPass> AllKnown() {
            return Known;
        }
    }
}
