using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using PEAKLib.Core;
using PEAKLib.Items;
using UnityEngine;

namespace Peak.Bazooka
{
    // Resolves what a rocket blast struck: registered world targets, zombies
    // and scouts, with hit counting toward defeat and defeat replication.
    internal static class BazookaCombat
    {
        internal static Vector3 BlastPoint { get; set; }

        internal static void ClearWorldHitCounts()
        {
            worldHitCounts.Clear();
            worldDefeats.Clear();
        }

        internal static int[] PackWorldDefeats()
        {
            // Three values per target: view id, target kind and extra slot.
            int[] result = new int[worldDefeats.Count * 3];
            int index = 0;
            foreach (KeyValuePair<long, ShotTargetKind> entry in worldDefeats)
            {
                UnpackDefeatKey(entry.Key, out int viewId, out int extra);
                result[index++] = viewId;
                result[index++] = (int)entry.Value;
                result[index++] = extra;
            }
            return result;
        }

        internal static void ApplyPackedWorldDefeats(int[] packed)
        {
            if (packed == null)
                return;
            // Walks complete triples only, so a trailing partial group of one or two values is
            // ignored.
            for (int i = 0; i + 2 < packed.Length; i += 3)
            {
                int viewId = packed[i];
                ShotTargetKind kind = (ShotTargetKind)packed[i + 1];
                int extra = packed[i + 2];
                // Recording the defeat first means a later PackWorldDefeats call on this peer
                // passes it on even when the view is not found yet.
                worldDefeats[DefeatKey(viewId, extra)] = kind;
                PhotonView view = PhotonView.Find(viewId);
                ClientApplyDefeat(view, kind, extra);
            }
        }

        // Build a unique key for a defeated target, combining the owning
        // PhotonView id with the slot's extra index.
        private static long DefeatKey(int viewId, int extra)
            => ((long)viewId << 32) | (uint)extra;

        // Unpack a world defeat key to recover the viewId and extra parts.
        private static void UnpackDefeatKey(long key, out int viewId, out int extra)
        {
            viewId = (int)(key >> 32);
            // Truncating to int keeps the low 32 bits, which gives back the extra value, negative
            // ones included.
            extra = (int)key;
        }

        // Colliders outside the character/default mask are tried as world
        // targets on extra layers; otherwise targets before characters, then a
        // hit character other than the shooter, then world targets. Returns
        // false when nothing registered and enabled was hit.
        internal static bool TryHit(Collider collider, Character shooter, BazookaShooter source, int shotId, Vector3 hitPoint, Vector3 direction, float strength)
        {
            if (collider == null)
                return false;

            // Layer indices run 0 to 31, so this bit always fits in an int mask.
            int layerBit = 1 << collider.gameObject.layer;
            if ((HelperFunctions.CharacterAndDefaultMask & layerBit) == 0)
                return TryHitStage(ShotStage.World, collider, source, shotId, layerBit);

            // These targets get first claim on a collider, ahead of the character check below.
            if (TryHitStage(ShotStage.BeforeCharacters, collider, source, shotId))
                return true;

            Character hitCharacter = collider.GetComponentInParent<Character>();
            if (hitCharacter != null && hitCharacter != shooter)
                return TryHitCharacter(hitCharacter, collider, source, shotId, hitPoint, direction, strength);
            // A blast touching only the shooter's own body counts as no hit, and world targets are
            // not tried for it.
            if (hitCharacter != null)
                return false;

            return TryHitStage(ShotStage.World, collider, source, shotId);
        }

        private static bool TryHitStage(ShotStage stage, Collider collider, BazookaShooter source, int shotId, int extraLayerBit = 0)
        {
            foreach (ShotTarget target in ShotTargetRegistry.All)
            {
                // Registry order decides which target claims a collider; the first enabled,
                // unbroken match wins and the loop stops there.
                if (target.Stage != stage || target.Broken || !target.Rule.Enabled)
                    continue;
                if (extraLayerBit != 0 && (target.ExtraLayerMask & extraLayerBit) == 0)
                    continue;
                Component component = ShotTargetRegistry.Classify(target, collider);
                if (component == null)
                    continue;
                HitWorldTarget(target, component, source, shotId);
                return true;
            }
            return false;
        }

        private static void HitWorldTarget(ShotTarget target, Component component, BazookaShooter source, int shotId)
        {
            PhotonView view = ShotTargetRegistry.ViewOf(target, component);
            int extra = ShotTargetRegistry.ExtraOf(target, component);
            // Offline play, the host, and targets without a PhotonView all apply the hit locally;
            // any other client asks the master client to apply it.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || view == null)
            {
                ApplyRegisteredHit(target, component, view, source, extra);
                return;
            }
            source.photonView.RPC(nameof(BazookaShooter.RPC_HostShootTarget), RpcTarget.MasterClient,
                view.ViewID, (int)target.Kind, shotId, extra);
        }

        // Host-side apply for a world target hit reported by a client.
        internal static void HostApply(PhotonView view, ShotTargetKind kind, BazookaShooter source = null, int extra = 0)
        {
            ShotTarget target = ShotTargetRegistry.For(kind);
            if (target == null || !target.Rule.Enabled)
                return;
            Component component = ShotTargetRegistry.FindFromView(target, view, extra);
            // Checking that the component resolves back to the same view keeps a client's report
            // from landing on an unrelated object.
            if (component != null && ShotTargetRegistry.ViewOf(target, component) == view)
                ApplyRegisteredHit(target, component, view, source, extra);
        }

        // The common tail of a world target hit: count it toward defeat; when
        // the target actually breaks, replicate the defeat and record it so
        // late joiners reproduce it.
        private static void ApplyRegisteredHit(ShotTarget target, Component component, PhotonView view, BazookaShooter source, int extra)
        {
            if (!target.Rule.Enabled)
                return;
            // Hits below the threshold only get the partial-hit response; the defeat path runs
            // only on the hit that reaches the threshold.
            if (!RegisterWorldHitTowardDefeat(target, component, view, extra))
            {
                ShotTargetRegistry.PartialHit(target, component, new ShotHit(view, source, extra));
                return;
            }
            // Replication runs only when Defeat reports that the target actually broke.
            if (ShotTargetRegistry.Defeat(target, component, new ShotHit(view, source, extra)))
                ReplicateWorldDefeat(target, source, view, extra);
        }

        // Only targets with BroadcastsDefeat travel over the defeat-sync path.
        // The defeat is remembered so late joiners get it too.
        private static void ReplicateWorldDefeat(ShotTarget target, BazookaShooter source, PhotonView view, int extra)
        {
            if (!target.BroadcastsDefeat)
                return;
            // Every peer records the defeat locally, but only the host publishes it and sends the
            // RPC below.
            if (view != null && view.ViewID != 0)
                worldDefeats[DefeatKey(view.ViewID, extra)] = target.Kind;
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return;
            HostConfigSync.PublishWorldDefeats();
            if (source != null && view != null)
                source.photonView.RPC(nameof(BazookaShooter.RPC_ApplyWorldDefeat), RpcTarget.Others, view.ViewID, (int)target.Kind, extra);
        }

        // Plays a target's hit effect on every peer when a real PhotonView is
        // known; otherwise plays it locally only.
        internal static void BroadcastEffect(ShotTarget target, Component component, ShotHit hit, Vector3 push, int variant = 0)
        {
            // A view id of 0 does not exist on other peers, so such a hit falls back to a
            // local-only effect.
            if (PhotonNetwork.InRoom && hit.Shooter != null && hit.View != null && hit.View.ViewID != 0)
            {
                hit.Shooter.photonView.RPC(nameof(BazookaShooter.RPC_ShotEffect), RpcTarget.All,
                    hit.View.ViewID, (int)target.Kind, hit.Extra, push, variant);
                return;
            }
            ShotTargetRegistry.Effect(target, component, push, variant);
        }

        /// <summary>
        /// Receiving end of RPC_ShotEffect: it finds the target again from the view id, kind and
        /// extra on this peer and does nothing when it cannot be found.
        /// </summary>
        internal static void ApplyEffect(PhotonView view, ShotTargetKind kind, int extra, Vector3 push, int variant)
        {
            ShotTarget target = ShotTargetRegistry.For(kind);
            if (target == null || view == null)
                return;
            Component component = ShotTargetRegistry.FindFromView(target, view, extra);
            if (component != null)
                ShotTargetRegistry.Effect(target, component, push, variant);
        }

        /// <summary>
        /// Only targets that broadcast their defeat are applied on clients, which matches the
        /// filter in ReplicateWorldDefeat.
        /// </summary>
        internal static void ClientApplyDefeat(PhotonView view, ShotTargetKind kind, int extra = 0)
        {
            ShotTarget target = ShotTargetRegistry.For(kind);
            if (target != null && target.BroadcastsDefeat)
                ShotTargetRegistry.ClientDefeat(target, view, extra);
        }

        // Track world-target impacts toward a defeat threshold. Returns true the
        // instant the threshold is reached (and resets) so callers can apply the
        // defeat effect. Keys distinguish slots that share a PhotonView via the
        // slot's extra index.
        private static bool RegisterWorldHitTowardDefeat(ShotTarget target, Component component, PhotonView view, int extra)
        {
            int needed = target.Rule.HitsToDefeat;
            // A threshold of 0 or 1 defeats on the first hit, and no count is stored.
            if (needed <= 1)
                return true;
            // With a networked view, multiplying extra by a large odd constant spreads the slots
            // that share one view id. Without a view, the key uses the instance id with the top
            // bit flipped, so it stays on this peer and is kept apart from keys built from view
            // ids.
            int key = view != null && view.ViewID != 0 ? view.ViewID ^ (extra * unchecked((int)0x9E3779B9))
                : unchecked((int)0x80000000) ^ component.GetInstanceID();
            worldHitCounts.TryGetValue(key, out int count);
            count++;
            if (count >= needed)
            {
                // Removing the count at defeat means a later hit on the same key starts again from
                // zero.
                worldHitCounts.Remove(key);
                return true;
            }
            // The count is kept only on the peer that applies the hit, so a change of master
            // client starts counts over.
            worldHitCounts[key] = count;
            return false;
        }

        // What a blast that hit a character does: the scoutmaster goes through
        // the registry, a zombie gets the knockback blast, a scout gets the gun
        // impact unless rocket-jump mode is on. A disabled rule lets the blast
        // pass through.
        private static bool TryHitCharacter(Character character, Collider collider, BazookaShooter source, int shotId, Vector3 hitPoint, Vector3 direction, float strength)
        {
            // The scoutmaster is handled as a registered target, not a character, so the zombie
            // and scout rules never apply to him.
            if (character.isScoutmaster)
                return TryHitStage(ShotStage.Scoutmaster, collider, source, shotId);

            if (GunCharacterLaunch.IsZombie(character))
            {
                if (!ShootableRules.Zombies.Enabled)
                    return false;
                GunCharacterLaunch launch = character.GetComponent<GunCharacterLaunch>();
                // Knockback runs on the peer that owns the character; any other peer forwards it
                // to the owner.
                if (character.photonView.IsMine)
                    launch?.Blast(direction, strength, Plugin.Knockback);
                else
                    character.photonView.RPC(nameof(GunCharacterLaunch.RPC_BazookaBlast), character.photonView.Owner, direction, strength, Plugin.Knockback, shotId);
                return true;
            }

            if (!ShootableRules.Scouts.Enabled)
                return false;
            if (Plugin.RocketJumpMode)
                return true;

            // Sent to all peers with the owner as a parameter; the shot id travels along with it.
            source.photonView.RPC(nameof(BazookaShooter.RPC_GunImpact), RpcTarget.All, character.photonView.Owner, direction, strength, Plugin.Knockback, shotId);
            return true;
        }

        private static readonly Dictionary<int, int> worldHitCounts = new Dictionary<int, int>();
        private static readonly Dictionary<long, ShotTargetKind> worldDefeats = new Dictionary<long, ShotTargetKind>();
    }

    // Per-item component kept on the spawned Bazooka instance. Applies the
    // carry weight and shot settings to the item and, on the host, makes sure
    // the magazine is set.
    internal sealed class BazookaInstanceSetup : MonoBehaviour
    {
        /// <summary>
        /// Holds only enabled instances, so code that re-applies settings to every launcher skips
        /// disabled ones.
        /// </summary>
        internal static readonly HashSet<BazookaInstanceSetup> Active = new HashSet<BazookaInstanceSetup>();

        internal Item Item { get; private set; }

        private void Awake()
        {
            Item = GetComponent<Item>();
            Plugin.StripItemAntigrav(gameObject, false);
            // Runs in both Awake and Start, so the item shows the current settings from its first
            // frame even if they change in between.
            ApplyLocal();
        }

        private void Start()
        {
            ApplyLocal();
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                StartCoroutine(HostEnsureMagazine());
        }

        // Seed / refresh the item's display + ammo-presence state from the
        // currently applied settings. Runs on every peer.
        internal void ApplyLocal()
        {
            if (Item == null)
                return;
            Item.carryWeight = Plugin.CarryWeight;
            if (Plugin.InfiniteShots)
            {
                // A value of -1 stands for unlimited uses and hides the fuel bar.
                Item.totalUses = -1;
                Item.UIData.hideFuel = true;
            }
            else
            {
                Item.totalUses = Plugin.ShotCount;
                Item.UIData.hideFuel = false;
            }
        }

        // Host-only: one frame after start, apply infinite shots, or fill the
        // magazine unless it already holds a valid value.
        private System.Collections.IEnumerator HostEnsureMagazine()
        {
            // Waiting one frame lets the item load any saved or synced data first, so an existing
            // magazine value is not overwritten.
            yield return null;
            if (Item == null)
                yield break;
            ApplyLocal();
            if (Plugin.InfiniteShots)
            {
                GetComponent<Action_Ammo>()?.ApplyInfinite();
                yield break;
            }
            if (Item.HasData(DataEntryKey.Uses))
            {
                OptionableIntItemData magazine = Item.GetData<OptionableIntItemData>(DataEntryKey.Uses);
                // A stored value of 0 or more is kept; only a missing or negative value gets
                // refilled.
                if (magazine.HasData && magazine.Value >= 0)
                    yield break;
            }
            GetComponent<Action_Ammo>()?.EnsureHostMagazine();
        }

        private void OnEnable() => Active.Add(this);
        private void OnDisable() => Active.Remove(this);
        private void OnDestroy() => Active.Remove(this);
    }

    internal static class BazookaPaint
    {
        private enum Paint { Red, Original, White }
        private static readonly Color32 RocketRed = new Color32(224, 42, 31, 255);
        private static readonly Color32 PaperWhite = new Color32(242, 240, 234, 255);
        // How much of the overlay colours is kept on the painted materials.
        private const float GrimeKept = 0.3f;
        // Brass pieces reaching below this z count as grips.
        private const float GripBelow = -1.2f;
        private const string BrassMaterialName = "M_Tarnished Gold Antizooka";
        internal const string ShellName = "Shell";
        private static readonly Dictionary<Paint, Material> materials = new();

        // Re-skin the launcher: hide the shell and repaint the first renderer
        // that carries the brass material.
        internal static void Apply(GameObject gun)
        {
            HideShell(gun);
            foreach (MeshRenderer renderer in gun.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                // StartsWith also matches material instances whose names carry a suffix added by
                // Unity.
                int brass = System.Array.FindIndex(materials, material => material != null && material.name.StartsWith(BrassMaterialName));
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (brass < 0 || filter == null || filter.sharedMesh == null)
                    continue;

                Material template = materials[brass];
                Mesh source = filter.sharedMesh;
                // The sub-mesh split needs exactly one material per sub-mesh; when the counts
                // differ the fallback is used, and so is a mesh that cannot be read.
                Mesh mesh = source.subMeshCount == materials.Length ? MeshReadback.ReadableCopy(source) : null;
                if (mesh == null)
                {
                    // Cannot be read (a compressed mesh, say). Fall back to
                    // painting the brass sub-mesh red and every other one white.
                    Material[] fallback = new Material[materials.Length];
                    for (int i = 0; i < materials.Length; i++)
                        fallback[i] = Painted(template, i == brass ? Paint.Red : Paint.White);
                    renderer.sharedMaterials = fallback;
                    Plugin.Log.LogWarning($"Bazooka paint: mesh '{source.name}' could not be read; red fittings and grips, white tube.");
                    // Only the first renderer with brass is repainted, whichever branch runs.
                    return;
                }

                // Paint every other sub-mesh white and cut the brass one into
                // red pieces and pieces that keep the original material.
                mesh.name = $"{source.name} (Bazooka)";
                SortedDictionary<Paint, List<int>> parts = Split(mesh, brass);
                // The sorted keys fix the slot order as Red, Original, White, which keeps the
                // materials added below lined up with their sub-mesh slots.
                mesh.subMeshCount = parts.Count;
                List<Material> painted = new();
                List<string> counts = new();
                int slot = 0;
                foreach (KeyValuePair<Paint, List<int>> part in parts)
                {
                    mesh.SetTriangles(part.Value, slot++);
                    painted.Add(part.Key == Paint.Original ? template : Painted(template, part.Key));
                    // Index count divided by 3 gives the number of triangles.
                    counts.Add($"{part.Key} {part.Value.Count / 3}");
                }
                filter.sharedMesh = mesh;
                renderer.sharedMaterials = painted.ToArray();
                Plugin.Log.LogInfo($"Bazooka paint: {string.Join(", ", counts)} triangles.");
                return;
            }
            Plugin.Log.LogWarning("Bazooka paint: no AntiZooka renderer found; keeping the vanilla look.");
        }

        // Splits the brass sub-mesh into connected pieces: the piece reaching
        // furthest along x is the tube, and it and any piece reaching below
        // GripBelow keep the original material; the rest is painted red.
        private static SortedDictionary<Paint, List<int>> Split(Mesh mesh, int brassSubmesh)
        {
            Vector3[] vertices = mesh.vertices;
            SortedDictionary<Paint, List<int>> parts = new();
            void Add(Paint paint, IEnumerable<int> triangles)
            {
                if (!parts.TryGetValue(paint, out List<int> list))
                    parts[paint] = list = new List<int>();
                list.AddRange(triangles);
            }
            for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                int[] triangles = mesh.GetTriangles(submesh);
                if (submesh != brassSubmesh)
                {
                    Add(Paint.White, triangles);
                    continue;
                }
                List<List<int>> pieces = Pieces(vertices, triangles);
                List<int> tube = null;
                // Starting at 0 means a piece has to reach past the axis to become the tube; if
                // every vertex has x of 0, no piece is the tube.
                float barrelsFurthest = 0f;
                foreach (List<int> piece in pieces)
                {
                    float furthest = 0f;
                    foreach (int i in piece)
                        furthest = Mathf.Max(furthest, Mathf.Abs(vertices[i].x));
                    if (furthest > barrelsFurthest)
                        (barrelsFurthest, tube) = (furthest, piece);
                }
                foreach (List<int> piece in pieces)
                {
                    float lowest = float.MaxValue;
                    foreach (int i in piece)
                        lowest = Mathf.Min(lowest, vertices[i].z);
                    // A piece goes to Original if it is the tube or any vertex sits below
                    // GripBelow; otherwise it is painted red.
                    Add(piece == tube || lowest < GripBelow ? Paint.Original : Paint.Red, piece);
                }
            }
            return parts;
        }

        // Triangles grouped into connected pieces: a union-find over shared
        // triangle vertices, with vertices at the same rounded position joined.
        private static List<List<int>> Pieces(Vector3[] vertices, int[] triangles)
        {
            Dictionary<int, int> parent = new();
            static int Find(Dictionary<int, int> forest, int v)
            {
                while (forest[v] != v)
                    v = forest[v] = forest[forest[v]];
                return v;
            }
            void Union(int a, int b)
            {
                a = Find(parent, a);
                b = Find(parent, b);
                if (a != b) parent[a] = b;
            }

            Dictionary<Vector3Int, int> canonical = new();
            foreach (int t in triangles)
            {
                if (parent.ContainsKey(t)) continue;
                parent[t] = t;
                Vector3 p = vertices[t];
                // Positions are rounded to 0.0001 units, so seam vertices that are split for
                // normals or UVs still join the same piece.
                Vector3Int key = new(Mathf.RoundToInt(p.x * 1e4f), Mathf.RoundToInt(p.y * 1e4f), Mathf.RoundToInt(p.z * 1e4f));
                if (canonical.TryGetValue(key, out int other)) Union(t, other);
                else canonical[key] = t;
            }
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Union(triangles[i], triangles[i + 1]);
                Union(triangles[i], triangles[i + 2]);
            }
            Dictionary<int, List<int>> grouped = new();
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int root = Find(parent, triangles[i]);
                if (!grouped.TryGetValue(root, out List<int> list))
                    grouped[root] = list = new List<int>();
                list.Add(triangles[i]); list.Add(triangles[i + 1]); list.Add(triangles[i + 2]);
            }
            // Each piece keeps its triangles as index triples in their original winding.
            return new List<List<int>>(grouped.Values);
        }

        // Hides the mesh renderers under every child named Shell.
        private static void HideShell(GameObject gun)
        {
            foreach (Transform transform in gun.GetComponentsInChildren<Transform>(true))
                if (transform.name == ShellName)
                    foreach (Renderer renderer in transform.GetComponentsInChildren<Renderer>(true))
                        if (renderer is MeshRenderer or SkinnedMeshRenderer)
                            renderer.enabled = false;
        }

        // One flat-colour material per paint, shared by every Bazooka instance;
        // cloned from the brass material so it keeps its shader setup.
        private static Material Painted(Material template, Paint paint)
        {
            // The null check rebuilds a cached material that Unity has already destroyed.
            if (materials.TryGetValue(paint, out Material painted) && painted != null)
                return painted;
            painted = new Material(template) { name = $"M_Bazooka_{paint}" };
            Texture2D texture = Flat(paint == Paint.White ? PaperWhite : RocketRed);
            texture.name = $"{painted.name}_Tex";
            painted.SetTexture("_MainTex", texture);
            painted.SetTextureScale("_MainTex", Vector2.one);
            painted.SetTextureOffset("_MainTex", Vector2.zero);
            // Clear the hue shifts and tone down the overlay colours.
            foreach (var ramp in new[] { "_HueShifts", "_HueShifts1" })
                if (painted.HasProperty(ramp))
                    painted.SetColor(ramp, Color.clear);
            foreach (var overlay in new[] { "_Color1", "_Color2", "_Color3", "_Color4" })
                if (painted.HasProperty(overlay))
                {
                    Color colour = painted.GetColor(overlay);
                    // Only alpha is scaled; for example an alpha of 1 becomes 0.3.
                    colour.a *= GrimeKept;
                    painted.SetColor(overlay, colour);
                }
            SetIfPresent(painted, "_AddSpecular", 1.5f);
            SetIfPresent(painted, "_Metallic", 0.1f);
            SetIfPresent(painted, "_BaseMetallic", 0.1f);
            SetIfPresent(painted, "_Metalic", 0.1f);
            SetIfPresent(painted, "_Smoothness", 0.45f);
            SetIfPresent(painted, "_BaseSmooth", 0.45f);
            materials[paint] = painted;
            return painted;
        }

        private static Texture2D Flat(Color32 colour)
        {
            // A 4x4 texture of one colour, without mip maps.
            Texture2D texture = new(4, 4, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colour;
            texture.SetPixels32(pixels);
            // Passing true as the second argument makes the texture non-readable and frees its
            // CPU-side copy.
            texture.Apply(false, true);
            return texture;
        }

        private static void SetIfPresent(Material material, string property, float value)
        {
            if (material.HasProperty(property))
                material.SetFloat(property, value);
        }
    }
}
