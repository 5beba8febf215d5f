// Stand-in for the engine: the frame loop (stand-in-only API, driven by the player and the tests).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // The process command line; Application.isBatchMode is true when it holds "-batchmode".
        public static string[] CommandLine = Environment.GetCommandLineArgs();
        // Simulated seconds per frame.
        public static float FrameTime = 1f / 60f;
        public static bool QuitRequested;
        public static int ExitCode;

        private static bool s_FocusSent;

        public static int FrameCount => Time.s_FrameCount;

        // Runs the [RuntimeInitializeOnLoadMethod] static methods of asm that are of the given load type.
        public static void RunInitializeMethods(Assembly asm, RuntimeInitializeLoadType type)
        {
            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            var methods = new List<MethodInfo>();
            // Types and then their methods run in metadata-token order, which is declaration
            // order, whereas Unity makes no promise about the order of several
            // RuntimeInitializeOnLoadMethod methods.
            foreach (var t in types.OrderBy(t => t.MetadataToken))
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).OrderBy(m => m.MetadataToken))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr != null && attr.loadType == type && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) methods.Add(m);
                }
            foreach (var m in methods) MessageTable.Invoke(m, null, null);
        }

        // One frame: BeforeFrame hook, Start, fixed steps, Update, coroutines, LateUpdate, OnGUI (player only),
        // end-of-frame waits, destroy flush, AfterFrame hook.
        public static void RunFrame()
        {
            Hook(EngineHooks.BeforeFrame);
            Time.s_FrameCount++;
            // Every frame advances the clock by exactly FrameTime, unlike Unity, where deltaTime
            // follows the real time the last frame took.
            Time.s_DeltaTime = FrameTime;
            Time.s_Time += FrameTime;
            // OnApplicationFocus is sent only once, on the first frame, whereas Unity also sends
            // it each time the player gains or loses focus.
            if (!s_FocusSent)
            {
                s_FocusSent = true;
                SendFocus(Application.isFocused);
            }
            RunStarts();
            while (Time.s_FixedTime + Time.s_FixedDeltaTime <= Time.s_Time + 1e-9)
            {
                Time.s_FixedTime += Time.s_FixedDeltaTime;
                Time.s_InFixedStep = true;
                try
                {
                    RunStarts();
                    Dispatch(t => t.FixedUpdate);
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
            }
            RunStarts();
            Dispatch(t => t.Update);
            Coroutines.RunPhase();
            Dispatch(t => t.LateUpdate);
            if (!Application.isBatchMode)
            {
                // Cameras "render" (nothing is drawn; the callbacks still run).
                foreach (var cam in Camera.allCameras)
                    if (cam.isActiveAndEnabled) Rendering.RenderPipelineManager.RaiseEndCameraRendering(cam);
                // Without the hook, each OnGUI runs once a frame, whereas Unity calls OnGUI at
                // least twice each frame, once for the layout event and once for the repaint
                // event.
                if (EngineHooks.GuiPass != null)
                {
                    try
                    {
                        EngineHooks.GuiPass(DrawAllGui);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                else DrawAllGui();
            }
            Coroutines.RunEndOfFrame();
            World.FlushDestroys();
            Hook(EngineHooks.AfterFrame);
        }

        private static void Hook(Action hook)
        {
            if (hook == null) return;
            try
            {
                hook();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static void RunStarts()
        {
            foreach (var mb in World.Behaviours.ToArray())
            {
                if (mb.m_Started || mb.m_Destroyed || !mb.m_EnabledInLoop) continue;
                mb.m_Started = true;
                var start = MessageTable.For(mb.GetType()).Start;
                if (start == null) continue;
                var result = MessageTable.Invoke(start, mb, null);
                if (result is System.Collections.IEnumerator routine && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
            }
        }

        private static void Dispatch(Func<MessageTable, MethodInfo> pick)
        {
            foreach (var mb in World.Behaviours.ToArray())
            {
                if (!mb.m_Started || mb.m_Destroyed || !mb.m_EnabledInLoop) continue;
                var m = pick(MessageTable.For(mb.GetType()));
                if (m != null) MessageTable.Invoke(m, mb, null);
            }
        }

        private static void DrawAllGui()
        {
            foreach (var mb in World.Behaviours.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_EnabledInLoop) continue;
                var m = MessageTable.For(mb.GetType()).OnGUI;
                if (m != null) MessageTable.Invoke(m, mb, null);
            }
        }

        private static void SendFocus(bool focused)
        {
            var args = new object[] { focused };
            foreach (var mb in World.Behaviours.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_EnabledInLoop) continue;
                var m = MessageTable.For(mb.GetType()).OnApplicationFocus;
                if (m != null) MessageTable.Invoke(m, mb, args);
            }
        }

        // Tests: destroys every object and restores the clock and the statics, leaving an empty world.
        public static void Reset()
        {
            foreach (var go in World.GameObjects.ToArray())
                if (!go.m_Destroyed && (object)go.transform.m_Parent == null) World.DestroyNow(go);
            foreach (var so in World.ScriptableObjects.ToArray()) World.DestroyNow(so);
            World.Clear();
            Coroutines.Clear();
            Time.Reset();
            FrameTime = 1f / 60f;
            QuitRequested = false;
            ExitCode = 0;
            s_FocusSent = false;
            CommandLine = Environment.GetCommandLineArgs();
            Application.ResetStatics();
            Random.InitState(Environment.TickCount);
            Debug.ResetStatics();
            Camera.ResetStatics();
            Hook(EngineHooks.Reset);
        }
    }
}
