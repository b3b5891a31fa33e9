// Stand-in for Unity: what the editor/player does around the scripts (frames, keyboard, scene list), for host/ and tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandInRuntime
    {
        public static IReadOnlyList<string> FrameText => GUI.frameText;

        public static void Reset()
        {
            Loop.Reset();
            SceneManager.Reset();
            Input.Reset();
            InputSystem.InputSystem.Reset();
            GUI.Reset();
        }

        /// <summary>
        /// BeforeSceneLoad methods run only when this is called, and only from the assemblies
        /// passed in; Unity runs them by itself before the first scene loads.
        /// </summary>
        public static void RunBeforeSceneLoadMethods(params Assembly[] assemblies)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Loop.context);
            try
            {
                foreach (MethodInfo m in assemblies.SelectMany(a => a.GetTypes())
                             .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr == null || attr.loadType != RuntimeInitializeLoadType.BeforeSceneLoad) continue;
                    try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        public static void Frame() => Loop.Frame();

        public static void RunSeconds(float seconds)
        {
            // Time goes at a fixed 60 frames per second here, so 1.6 s is 96 frames; Unity's frame
            // rate is not fixed.
            for (int i = (int)Math.Round(seconds * 60f); i > 0; i--) Loop.Frame();
        }

        public static void Press(params KeyCode[] keys) => Input.pressed.UnionWith(keys);

        public static void Hold(KeyCode key, bool held)
        {
            if (held) Input.held.Add(key);
            else Input.held.Remove(key);
        }

        public static void Type(string text) => Input.typed += text;

        public static string DescribeScene()
        {
            var sb = new StringBuilder();
            void Describe(Transform t, int depth)
            {
                GameObject g = t.gameObject;
                Vector3 p = t.position;
                sb.Append(' ', depth * 2).Append(g.name).Append(g.activeInHierarchy ? " (active) " : " (inactive) ")
                    .Append($"({p.x:0.##}, {p.y:0.##}) ")
                    .AppendLine(string.Join(", ", g.components.Where(c => !(c is Transform)).Select(c => c.GetType().Name)));
                foreach (Transform child in t.children) Describe(child, depth + 1);
            }

            sb.AppendLine("scene " + SceneManager.GetActiveScene().name);
            foreach (GameObject g in GameObject.live.Where(g => g.transform.parent == null)) Describe(g.transform, 0);
            return sb.ToString();
        }
    }
}
