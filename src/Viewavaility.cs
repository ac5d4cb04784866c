using System;
using UnityEngine;

namespace GADgetClientDLL
{
    // A target is viewed when enough of its on-screen rectangle lies in the main camera's view
    public class Viewavaility
    {
        private int m_level = 0;

        // The level is the ad response's imp_threshold: the share in percent of the rectangle that must be in view
        public void GetparamLevel(int level)
        {
            m_level = level;
        }

        public bool ISViewCheck(GameObject target)
        {
            MeshRenderer renderer = target.GetComponent<MeshRenderer>();
            if (Camera.main == null || renderer == null)
            {
                return false;
            }
            Vector3 min = Camera.main.WorldToViewportPoint(renderer.bounds.min);
            Vector3 max = Camera.main.WorldToViewportPoint(renderer.bounds.max);
            if (min.z <= 0 || max.z <= 0)
            {
                return false;
            }
            float area = Math.Abs(max.x - min.x) * Math.Abs(max.y - min.y);
            float inView = InView(min.x, max.x) * InView(min.y, max.y);
            return inView / area * 100 >= m_level;
        }

        // The length of the span from a to b within the viewport
        private static float InView(float a, float b)
        {
            return Math.Max(0, Math.Min(1, Math.Max(a, b)) - Math.Max(0, Math.Min(a, b)));
        }
    }
}
