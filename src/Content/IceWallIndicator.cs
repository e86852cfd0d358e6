using System.Collections.Generic;
using ElementalWeave.Spells;
using EntityStates.Mage.Weapon;
using RoR2;
using UnityEngine;

namespace ElementalWeave.Content
{
    // The preview drawn while the player aims the ice wall: a marker where each spike
    // will rise and a band along the wall's line. Falls back to the game's own wall
    // indicator when the custom prefabs are missing.
    internal sealed class IceWallIndicator
    {
        readonly GameObject root;
        readonly Transform band;
        readonly bool vanilla;
        readonly List<Transform> markers = new List<Transform>();
        readonly List<Vector3> points = new List<Vector3>();

        /// <summary>
        /// Built only through Create.
        /// </summary>
        IceWallIndicator(GameObject root, Transform band, bool vanilla)
        {
            this.root = root;
            this.band = band;
            this.vanilla = vanilla;
        }

        internal static IceWallIndicator Create()
        {
            if (WeaveVfx.WallMarker && WeaveVfx.WallBand)
            {
                var root = new GameObject("ElementalWeaveIceWallIndicator");
                // Band and markers are children of one root, so SetVisible and Destroy act on all
                // of them.
                var band = Object.Instantiate(WeaveVfx.WallBand, root.transform).transform;
                var indicator = new IceWallIndicator(root, band, false);
                // The marker count is fixed here from config. Place fills only as many markers as
                // there are points.
                int count = Mathf.Max(1, WeaveConfig.IceWall.SpikeCount.Value);
                for (int i = 0; i < count; i++)
                    indicator.markers.Add(Object.Instantiate(WeaveVfx.WallMarker, root.transform).transform);
                return indicator;
            }
            if (!PrepWall.areaIndicatorPrefab) return null;
            return new IceWallIndicator(Object.Instantiate(PrepWall.areaIndicatorPrefab), null, true);
        }

        internal void Place(Vector3 center, Vector3 forward, Vector3 normal)
        {
            // The root fails the Unity null check once it has been destroyed.
            if (!root) return;
            if (vanilla)
            {
                root.transform.position = center;
                root.transform.up = normal;
                // The game's own indicator is oriented along the reverse of the aim direction.
                root.transform.forward = -forward;
                return;
            }

            // Every marker sits on the same point its spike will be spawned at.
            SpellUtil.WallPoints(center, forward, points);
            var rotation = Quaternion.LookRotation(forward);
            for (int i = 0; i < markers.Count && i < points.Count; i++)
                markers[i].SetPositionAndRotation(points[i], rotation);

            // The band spans from the first spike to the last, plus one spacing.
            Vector3 first = points[0], last = points[points.Count - 1];
            Vector3 along = last - first;
            float length = along.magnitude + WeaveConfig.IceWall.Spacing.Value;
            // Raises the band slightly above the spike line.
            band.position = (first + last) * 0.5f + Vector3.up * 0.06f;
            // Forward is flattened onto the surface plane so that the band lies along a slope.
            band.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(forward, normal), normal);
            band.localScale = new Vector3(length, 1f, 1f);
        }

        internal void SetVisible(bool visible)
        {
            if (root && root.activeSelf != visible) root.SetActive(visible);
        }

        internal void Destroy()
        {
            if (root) Object.Destroy(root);
        }
    }
}
