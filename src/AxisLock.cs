/*
 * Holds per-axis position locks: a locked axis replaces that coordinate of any position passed to
 * Apply with a stored value. Toggle and SetAxis switch locks on and store values, ResetAxis and
 * Clear switch them off, and Describe formats the active ones. Axis 0 is x, 1 is y and any other
 * value is z. A base height is tracked separately through CaptureBase.
 */
using UnityEngine;

namespace TabsFreePlacement
{
    internal static class AxisLock
    {
        internal static bool OnX;

        internal static bool OnY;

        internal static bool OnZ;

        /// <summary>
        /// Base height kept by CaptureBase; valid only while HasBaseY is true.
        /// </summary>
        internal static float LockedBaseY;

        internal static bool HasBaseY;

        private static float _x;

        private static float _y;

        private static float _z;

        internal static bool Any()
        {
            return OnX || OnY || OnZ;
        }

        /// <summary>
        /// Clearing axis 1 also drops the captured base height via ResetHeightAxis.
        /// </summary>
        internal static void ResetAxis(int axis)
        {
            if (axis == 0)
            {
                OnX = false;
            }
            else if (axis == 1)
            {
                ResetHeightAxis();
            }
            else
            {
                OnZ = false;
            }
        }

        internal static void ResetHeightAxis()
        {
            OnY = false;
            HasBaseY = false;
        }

        /// <summary>
        /// Turns every lock off and drops the base flag; stored coordinates are kept.
        /// </summary>
        internal static void Clear()
        {
            OnX = false;
            OnY = false;
            OnZ = false;
            HasBaseY = false;
        }

        internal static void CaptureBase(float baseY)
        {
            LockedBaseY = baseY;
            HasBaseY = true;
        }

        /// <summary>
        /// Flips one axis; turning it on captures that coordinate of raw, turning it off leaves the
        /// old value stored.
        /// </summary>
        internal static void Toggle(int axis, Vector3 raw)
        {
            if (axis == 0)
            {
                OnX = !OnX;
                if (OnX)
                {
                    _x = raw.x;
                }
            }
            else if (axis == 1)
            {
                OnY = !OnY;
                if (OnY)
                {
                    _y = raw.y;
                }
            }
            else
            {
                OnZ = !OnZ;
                if (OnZ)
                {
                    _z = raw.z;
                }
            }
        }

        /// <summary>
        /// Non-finite values become 0 and height is clamped to [-500, 20000]; SetAxis(1, 30000)
        /// stores 20000 and locks y.
        /// </summary>
        internal static void SetAxis(int axis, float v)
        {
            if (!Plugin.IsFinite(v))
            {
                v = 0f;
            }
            if (axis == 1)
            {
                v = Mathf.Clamp(v, -500f, 20000f);
            }
            if (axis == 0)
            {
                OnX = true;
                _x = v;
            }
            else if (axis == 1)
            {
                OnY = true;
                _y = v;
            }
            else
            {
                OnZ = true;
                _z = v;
            }
        }

        internal static float GetAxis(int axis)
        {
            if (axis == 0)
            {
                return _x;
            }
            if (axis != 1)
            {
                return _z;
            }
            return _y;
        }

        internal static Vector3 Apply(Vector3 p)
        {
            if (OnX)
            {
                p.x = _x;
            }
            if (OnY)
            {
                p.y = _y;
            }
            if (OnZ)
            {
                p.z = _z;
            }
            return p;
        }

        /// <summary>
        /// Lists active locks to one decimal; x 3.14159 and z -2 give "X=3.1 Z=-2.0".
        /// </summary>
        internal static string Describe()
        {
            string text = "";
            if (OnX)
            {
                text = text + " X=" + _x.ToString("F1");
            }
            if (OnY)
            {
                text = text + " Y=" + _y.ToString("F1");
            }
            if (OnZ)
            {
                text = text + " Z=" + _z.ToString("F1");
            }
            return text.Trim();
        }
    }
}
