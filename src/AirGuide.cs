/*
 * Draws an on-screen guide for air placement: a vertical line from the projected cursor point down
 * to a ground point, with a square marking the ground end. Draw takes its points from
 * AirPlacement, a camera from ResolveCamera and screen positions from Project, then paints with
 * DrawLine and one shared white texture during Unity's OnGUI pass.
 */
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace TabsFreePlacement
{
    internal static class AirGuide
    {
        private static Camera _cam;

        /// <summary>
        /// 1×1 white texture shared by all drawing and tinted through GUI.color.
        /// </summary>
        private static Texture2D _tex;

        internal static void Draw()
        {
            try
            {
                // Exceptions below are swallowed so the GUI pass carries on.
                if (ModeGate.Sandbox && AirPlacement.GuideActive && AirPlacement.HasCursorPoint)
                {
                    Camera camera = ResolveCamera();
                    if (camera != null)
                    {
                        Vector3 cursorPoint = AirPlacement.CursorPoint;
                        Vector3 groundEnd;
                        // Ground end is a real ground hit, else the stored base height below the
                        // cursor, else 20 units down; cursor (3, 12, 5) with neither gives (3, -8,
                        // 5).
                        if (AirPlacement.HasGroundPoint)
                        {
                            groundEnd = AirPlacement.GroundPoint;
                        }
                        else if (AirPlacement.HasGuideBaseY)
                        {
                            groundEnd = new Vector3(cursorPoint.x, AirPlacement.GuideBaseY, cursorPoint.z);
                        }
                        else
                        {
                            groundEnd = cursorPoint + Vector3.down * 20f;
                        }
                        Vector2 cursorScreen = Project(cursorPoint, camera, out bool cursorBehind);
                        Vector2 groundScreen = Project(groundEnd, camera, out _);
                        if (!float.IsNaN(cursorScreen.x) && !float.IsNaN(groundScreen.x))
                        {
                            // Both ends share one x, so the line is vertical; a cursor behind the
                            // camera projects unreliably, so the ground point's x is used instead.
                            float x = Mathf.Clamp(cursorBehind ? groundScreen.x : cursorScreen.x, 0f, Screen.width);
                            Vector2 cursorEnd = new Vector2(x, Mathf.Clamp(cursorScreen.y, -100000f, Screen.height + 100000f));
                            Vector2 groundMark = new Vector2(x, Mathf.Clamp(groundScreen.y, -100000f, Screen.height + 100000f));
                            EnsureTex();
                            // A wide translucent amber stroke under a thin white one gives an
                            // outlined line.
                            DrawLine(cursorEnd, groundMark, new Color(1f, 0.85f, 0.35f, 0.35f), 6f);
                            DrawLine(cursorEnd, groundMark, new Color(1f, 1f, 1f, 0.95f), 2.5f);
                            float outer = 13f;
                            GUI.color = new Color(1f, 0.85f, 0.35f, 0.95f);
                            GUI.DrawTexture(new Rect(groundMark.x - outer * 0.5f, groundMark.y - outer * 0.5f, outer, outer), _tex);
                            float inner = 7f;
                            GUI.color = new Color(1f, 1f, 1f, 0.95f);
                            GUI.DrawTexture(new Rect(groundMark.x - inner * 0.5f, groundMark.y - inner * 0.5f, inner, inner), _tex);
                            GUI.color = Color.white;
                        }
                    }
                }
            }
            catch { }
        }

        private static void EnsureTex()
        {
            if (_tex == null)
            {
                // SetPixel changes reach the GPU only after Apply.
                _tex = new Texture2D(1, 1);
                _tex.SetPixel(0, 0, Color.white);
                _tex.Apply();
            }
        }

        private static Vector2 Project(Vector3 world, Camera cam, out bool behind)
        {
            Vector3 screenPoint = cam.WorldToScreenPoint(world);
            // Negative depth means the point lies behind the camera.
            behind = screenPoint.z < 0f;
            if (float.IsNaN(screenPoint.x) || float.IsInfinity(screenPoint.x))
            {
                screenPoint.x = Screen.width * 0.5f;
            }
            if (float.IsNaN(screenPoint.y) || float.IsInfinity(screenPoint.y))
            {
                screenPoint.y = Screen.height * 0.5f;
            }
            // GUI y grows downward, unlike screen y; on a 1080-pixel screen, screen y 200 becomes
            // 880.
            return new Vector2(screenPoint.x, Screen.height - screenPoint.y);
        }

        /// <summary>
        /// Tries the cached camera, then Camera.main, then the m_camera field of a found
        /// SandboxPlacementCamera; may return null, which Draw treats as nothing to draw.
        /// </summary>
        private static Camera ResolveCamera()
        {
            if (_cam != null && _cam.gameObject != null)
            {
                return _cam;
            }
            _cam = null;
            try
            {
                _cam = Camera.main;
            }
            catch { }
            if (_cam != null && _cam.gameObject != null)
            {
                return _cam;
            }
            try
            {
                MonoBehaviour sandboxCam = UnityEngine.Object.FindObjectOfType(typeof(SandboxPlacementCamera)) as MonoBehaviour;
                if (sandboxCam != null)
                {
                    FieldInfo field = typeof(SandboxPlacementCamera).GetField("m_camera", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    _cam = field == null ? null : field.GetValue(sandboxCam) as Camera;
                }
            }
            catch { }
            return _cam;
        }

        /// <summary>
        /// Rotates the GUI matrix about a to the segment's angle, draws a horizontal strip, then
        /// rotates back; a (100, 100) to b (100, 200) gives 90° and 100 pixels; segments under 1
        /// pixel are skipped.
        /// </summary>
        private static void DrawLine(Vector2 a, Vector2 b, Color c, float width)
        {
            Vector2 d = b - a;
            float magnitude = d.magnitude;
            if (!(magnitude < 1f))
            {
                float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                GUI.color = c;
                GUIUtility.RotateAroundPivot(angle, a);
                GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, magnitude, width), _tex);
                GUIUtility.RotateAroundPivot(-angle, a);
                GUI.color = Color.white;
            }
        }
    }
}
