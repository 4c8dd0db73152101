using UnityEngine;

namespace Peak.Bazooka
{
    /// <summary>
    /// The rocket's model, built once from the game's "InertRocket" resource:
    /// effects, joints, scripts, colliders and rigidbodies are stripped, and
    /// the mesh is scaled to the rocket's thickness and turned so its long axis
    /// points forward.
    /// </summary>
    internal static class RocketModel
    {
        const string ResourceName = "InertRocket";
        const float Thickness = 0.22f;

        static GameObject template;
        /// <summary>
        /// Set before building, so a failed build is not retried and later calls return null.
        /// </summary>
        static bool tried;

        /// <summary>
        /// A fresh copy of the rocket model, or null if no template could be built.
        /// </summary>
        internal static GameObject Create()
        {
            if (!tried)
            {
                tried = true;
                template = BuildTemplate();
            }
            if (template == null)
            {
                return null;
            }
            // The template sits under an inactive parent and is never shown. The copy has no
            // parent and keeps the model's own active state.
            return Object.Instantiate(template);
        }

        static GameObject BuildTemplate()
        {
            GameObject prefab = Resources.Load<GameObject>(ResourceName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"No '{ResourceName}' in the game resources; rockets keep the AntiZooka shell.");
                return null;
            }

            var parent = new GameObject("PeakBazooka rocket template");
            // The parent is made inactive before the prefab is copied under it, so the copy's
            // scripts do not start. DontDestroyOnLoad keeps the template across scene loads.
            parent.SetActive(false);
            Object.DontDestroyOnLoad(parent);

            var model = new GameObject("BazookaRocket");
            model.transform.SetParent(parent.transform, false);
            GameObject mesh = Object.Instantiate(prefab, model.transform);
            mesh.name = ResourceName;
            Strip(mesh);
            // The mesh's up axis is expressed in the model's frame, which is also the frame the
            // bounds are measured in.
            if (!Measure(model.transform, mesh, mesh.transform.localRotation * Vector3.up,
                    out Vector3 center, out float length, out float width))
            {
                Plugin.Log.LogWarning($"'{ResourceName}' has no mesh; rockets keep the AntiZooka shell.");
                Object.Destroy(parent);
                return null;
            }
            LogParts(model.transform, mesh);

            // Turn the mesh's up axis to forward, centre it and scale its
            // cross-section to the rocket's thickness.
            Vector3 up = mesh.transform.localRotation * Vector3.up;
            Quaternion flip = Quaternion.FromToRotation(up, Vector3.forward);
            // A cross-section 0.44 wide gives a scale of 0.22 / 0.44 = 0.5. A near-zero width
            // leaves the scale at 1.
            float scale = width > 0.0001f ? Thickness / width : 1f;
            Transform t = mesh.transform;
            // Subtracting the bounds centre, then scaling and turning about the origin, puts the
            // mesh's centre on the model's origin.
            t.localPosition = flip * ((t.localPosition - center) * scale);
            t.localRotation = flip * t.localRotation;
            t.localScale = t.localScale * scale;
            Plugin.Log.LogInfo($"Rocket model: {ResourceName}, {length * scale:0.00}m long x {Thickness:0.00}m (x{scale:0.00}), nose along its +Y.");
            return model;
        }

        // Logs each renderer's name, type and mesh size relative to the root's scale.
        static void LogParts(Transform root, GameObject model)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                Vector3 size = mesh != null
                    ? Vector3.Scale(mesh.bounds.size, renderer.transform.lossyScale)
                        / Mathf.Max(0.0001f, root.lossyScale.x)
                    : Vector3.zero;
                parts.Add(renderer.name + " (" + renderer.GetType().Name +
                    (mesh != null ? $", mesh {mesh.name} {size.x:0.00}x{size.y:0.00}x{size.z:0.00}" : "") + ")");
            }
            Plugin.Log.LogInfo("Rocket model parts: " + string.Join("; ", parts) + ".");
        }

        static void Strip(GameObject model)
        {
            var effects = new System.Collections.Generic.List<string>();
            // Particle systems go before the renderers they depend on.
            foreach (ParticleSystem ps in model.GetComponentsInChildren<ParticleSystem>(true))
            {
                Object.DestroyImmediate(ps);
            }
            foreach (ParticleSystemRenderer pr in model.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                effects.Add(pr.name);
                Object.DestroyImmediate(pr);
            }
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (r is TrailRenderer || r is LineRenderer)
                {
                    effects.Add(r.name);
                    Object.DestroyImmediate(r);
                }
            }
            if (effects.Count > 0)
            {
                Plugin.Log.LogInfo($"Rocket model effects removed: {string.Join(", ", effects)}.");
            }
            // Joints go before the rigidbodies they require.
            foreach (Joint j in model.GetComponentsInChildren<Joint>(true))
            {
                Object.DestroyImmediate(j);
            }
            // Two passes, so scripts that could not be removed while another
            // depended on them go in the second.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour != null)
                    {
                        Object.DestroyImmediate(behaviour);
                    }
                }
            }
            // Colliders and rigidbodies go after the scripts that may require them.
            foreach (Collider c in model.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(c);
            }
            foreach (Rigidbody r in model.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(r);
            }
        }

        /// <summary>
        /// The model's mesh bounds in <paramref name="root"/>'s frame, built
        /// corner by corner, with the edge along the axis closest to
        /// <paramref name="up"/> as length and the larger of the two other
        /// edges as width. False if the model has no mesh.
        /// </summary>
        static bool Measure(Transform root, GameObject model, Vector3 up, out Vector3 center, out float length, out float width)
        {
            var bounds = default(Bounds);
            // The first corner starts the bounds, so the frame's origin is only included if a mesh
            // reaches it.
            bool any = false;
            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                Bounds mb = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner pick the x, y and z sign. Corner 5 (binary
                    // 101) is (+x, −y, +z).
                    Vector3 offset = mb.center + Vector3.Scale(mb.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    // Corners are transformed one by one so child rotation and scale shape the
                    // bounds.
                    Vector3 point = root.InverseTransformPoint(filter.transform.TransformPoint(offset));
                    if (!any)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            center = bounds.center;
            Vector3 size = bounds.size;
            var extent = new Vector3(Mathf.Abs(up.x), Mathf.Abs(up.y), Mathf.Abs(up.z));
            // The axis is the largest component of up, with ties going to x and then y. An up of
            // (0, 0.6, 0.8) picks z.
            int axis = (extent.x >= extent.y && extent.x >= extent.z) ? 0 : (extent.y >= extent.z) ? 1 : 2;
            length = size[axis];
            width = Mathf.Max(size[(axis + 1) % 3], size[(axis + 2) % 3]);
            // With no mesh, the centre and sizes are zero.
            return any;
        }
    }
}
