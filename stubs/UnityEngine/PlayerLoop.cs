// Stand-in for the Unity engine's player loop (UnityEngine.LowLevel, UnityEngine.PlayerLoop) and for the
// engine's own side of a frame. EngineStandIn is not Unity's API: it is how a host runs a frame or quits.
// The default loop keeps Unity's names for the four systems it has.
using System;
using System.Diagnostics;
using UnityEngine.LowLevel;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem s_current = EngineStandIn.DefaultLoop();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => s_current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) { s_current = loop; }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { public struct PlayerUpdateTime { } }
    public struct Update { public struct ScriptRunBehaviourUpdate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { public struct FinishFrameRendering { } }
}

namespace UnityEngine
{
    public static class EngineStandIn
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        // one frame: the current player loop, in order
        public static void RunFrame()
        {
            long t0 = Stopwatch.GetTimestamp();
            Run(LowLevel.PlayerLoop.GetCurrentPlayerLoop());
            FrameTimingManager.s_lastFrameMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        }

        public static void Quit()
        {
            Engine.SendAll("OnApplicationQuit");
        }

        private static void Run(PlayerLoopSystem s)
        {
            s.updateDelegate?.Invoke();
            if (s.subSystemList != null)
                foreach (PlayerLoopSystem sub in s.subSystemList) Run(sub);
        }

        internal static PlayerLoopSystem DefaultLoop()
        {
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Stage(typeof(PlayerLoop.Initialization), typeof(PlayerLoop.Initialization.PlayerUpdateTime), UpdateTime),
                    Stage(typeof(PlayerLoop.Update), typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate), () => Engine.SendAll("Update")),
                    Stage(typeof(PlayerLoop.PreLateUpdate), typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate),
                        () => Engine.SendAll("LateUpdate")),
                    Stage(typeof(PlayerLoop.PostLateUpdate), typeof(PlayerLoop.PostLateUpdate.FinishFrameRendering), FinishFrameRendering)
                }
            };
        }

        private static PlayerLoopSystem Stage(Type stage, Type system, PlayerLoopSystem.UpdateFunction f)
        {
            return new PlayerLoopSystem { type = stage, subSystemList = new[] { new PlayerLoopSystem { type = system, updateDelegate = f } } };
        }

        // Time advances by the real time since the last frame
        private static void UpdateTime()
        {
            float now = (float)s_clock.Elapsed.TotalSeconds;
            Time.unscaledDeltaTime = now - Time.unscaledTime;
            Time.unscaledTime = now;
            Time.frameCount++;
        }

        // a renderer is visible when it is on, active, and its bounds meet Camera.main's frustum
        private static void FinishFrameRendering()
        {
            Camera cam = Camera.main;
            Plane[] planes = cam != null ? GeometryUtility.CalculateFrustumPlanes(cam) : null;
            foreach (GameObject go in GameObject.s_all)
                foreach (Renderer r in go.GetComponents<Renderer>())
                    r.isVisible = planes != null && r.enabled && go.activeInHierarchy && GeometryUtility.TestPlanesAABB(planes, r.bounds);
        }
    }
}
