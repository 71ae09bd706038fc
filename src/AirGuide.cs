using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace TabsFreePlacement
{
    /// <summary>
    /// Draws the vertical guide from the airborne cursor to its ground marker. GUI calls are valid
    /// only during an OnGUI pass.
    /// </summary>
    internal static class AirGuide
    {
        private static Camera _cam;

        private static Texture2D _tex;

        internal static void Draw()
        {
            try
            {
                if (ModeGate.Sandbox && AirPlacement.GuideActive && AirPlacement.HasCursorPoint)
                {
                    Camera camera = ResolveCamera();
                    if (!(camera == null))
                    {
                        Vector3 cursorPoint = AirPlacement.CursorPoint;
                        Vector3 vector;
                        // Ground end priority is the ground hit, then the stored base height under
                        // the cursor, then 20 units below.
                        if (AirPlacement.HasGroundPoint)
                        {
                            vector = AirPlacement.GroundPoint;
                        }
                        else if (AirPlacement.HasGuideBaseY)
                        {
                            vector = new Vector3(cursorPoint.x, AirPlacement.GuideBaseY, cursorPoint.z);
                        }
                        else
                        {
                            vector = cursorPoint + Vector3.down * 20f;
                        }
                        bool flag;
                        Vector2 vector2 = Project(cursorPoint, camera, out flag);
                        bool flag2;
                        Vector2 vector3 = Project(vector, camera, out flag2);
                        if (!float.IsNaN(vector2.x) && !float.IsNaN(vector3.x))
                        {
                            // Both ends share one x, so the line is vertical on screen. A point
                            // behind the camera projects mirrored, so the other end's x is used.
                            float num = (flag ? vector3.x : vector2.x);
                            float x = (num = Mathf.Clamp(num, 0f, Screen.width));
                            // y is limited to 100000 px beyond the screen, so the line may run
                            // off-screen while rect sizes stay finite.
                            float y = Mathf.Clamp(vector2.y, -100000f, Screen.height + 100000f);
                            float y2 = Mathf.Clamp(vector3.y, -100000f, Screen.height + 100000f);
                            Vector2 vector4 = new Vector2(x, y);
                            Vector2 vector5 = new Vector2(x, y2);
                            EnsureTex();
                            Color color = new Color(1f, 0.85f, 0.35f, 0.35f);
                            Color color2 = new Color(1f, 1f, 1f, 0.95f);
                            // The wide translucent halo is drawn first so the thin bright core
                            // sits on top.
                            DrawLine(vector4, vector5, color, 6f);
                            DrawLine(vector4, vector5, color2, 2.5f);
                            // The marker is a 13 px square with a 7 px square centred on the
                            // ground end.
                            float num2 = 13f;
                            GUI.color = new Color(1f, 0.85f, 0.35f, 0.95f);
                            GUI.DrawTexture(new Rect(vector5.x - num2 * 0.5f, vector5.y - num2 * 0.5f, num2, num2), _tex);
                            float num3 = 7f;
                            GUI.color = new Color(1f, 1f, 1f, 0.95f);
                            GUI.DrawTexture(new Rect(vector5.x - num3 * 0.5f, vector5.y - num3 * 0.5f, num3, num3), _tex);
                            // Resets the tint so later IMGUI drawing isn't coloured.
                            GUI.color = Color.white;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A 1x1 white texture that GUI.color tints for every shape.
        /// </summary>
        private static void EnsureTex()
        {
            if (!(_tex != null))
            {
                _tex = new Texture2D(1, 1);
                _tex.SetPixel(0, 0, Color.white);
                _tex.Apply();
            }
        }

        private static Vector2 Project(Vector3 world, Camera cam, out bool behind)
        {
            Vector3 screenPoint = cam.WorldToScreenPoint(world);
            // Negative z means the point is behind the camera.
            behind = screenPoint.z < 0f;
            // Non-finite coordinates fall back to the screen centre.
            if (float.IsNaN(screenPoint.x) || float.IsInfinity(screenPoint.x))
            {
                screenPoint.x = Screen.width * 0.5f;
            }
            if (float.IsNaN(screenPoint.y) || float.IsInfinity(screenPoint.y))
            {
                screenPoint.y = Screen.height * 0.5f;
            }
            // Screen space has its origin at the bottom-left and GUI space at the top-left. On a
            // 1080 px screen, y 100 becomes 980.
            return new Vector2(screenPoint.x, Screen.height - screenPoint.y);
        }

        private static Camera ResolveCamera()
        {
            // Unity's null check also catches a destroyed camera, so the cached camera is reused
            // until it is destroyed.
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
                // Fallback: reads the sandbox camera's private m_camera field.
                MonoBehaviour monoBehaviour = UnityEngine.Object.FindObjectOfType(typeof(SandboxPlacementCamera)) as MonoBehaviour;
                if (monoBehaviour != null)
                {
                    FieldInfo field = typeof(SandboxPlacementCamera).GetField("m_camera", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    object obj = ((field == null) ? null : field.GetValue(monoBehaviour));
                    _cam = obj as Camera;
                }
            }
            catch { }
            return _cam;
        }

        private static void DrawLine(Vector2 a, Vector2 b, Color c, float width)
        {
            Vector2 vector = b - a;
            float magnitude = vector.magnitude;
            // Segments shorter than 1 px are skipped.
            if (!(magnitude < 1f))
            {
                // Radians to degrees. A straight-down screen vector (0, 100) gives 90.
                float num = Mathf.Atan2(vector.y, vector.x) * 57.29578f;
                GUI.color = c;
                // The GUI matrix is rotated about a, a horizontal bar is drawn, then the rotation
                // is undone. Without the undo, later GUI drawing would stay rotated.
                GUIUtility.RotateAroundPivot(num, a);
                GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, magnitude, width), _tex);
                GUIUtility.RotateAroundPivot(-num, a);
                GUI.color = Color.white;
            }
        }
    }
}
