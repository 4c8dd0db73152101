using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka
{
    // A rocket that flies along its launch direction under reduced gravity,
    // sphere-casting each frame for impacts. The shooter's character and the
    // item it holds are ignored. It detonates on impact or after MaxLife and,
    // when ReportsImpact is set, reports the detonation to its shooter.
    internal sealed class BazookaRocket : MonoBehaviour
    {
        // Radius of the per-frame sphere cast.
        private const float Radius = 0.18f;
        // Fraction of world gravity applied to the rocket.
        private const float GravityScale = 0.28f;
        /// <summary>
        /// Lifetime in seconds; a rocket that hits nothing detonates where it is once it reaches
        /// this age.
        /// </summary>
        private const float MaxLife = 6f;

        internal BazookaShooter Shooter;
        internal int ShotId;
        // When set, the rocket reports its detonation to the shooter.
        internal bool ReportsImpact;
        private Vector3 velocity;
        private float age;
        private bool exploded;

        internal void Launch(Vector3 origin, Vector3 direction, float speed)
        {
            transform.position = origin;
            transform.rotation = Quaternion.LookRotation(direction);
            // Normalizing means speed alone sets the launch velocity, whatever the length of
            // direction.
            velocity = direction.normalized * speed;
        }

        private void Update()
        {
            if (exploded)
                return;

            age += Time.deltaTime;
            velocity += Physics.gravity * GravityScale * Time.deltaTime;
            Vector3 step = velocity * Time.deltaTime;
            float distance = step.magnitude;
            // A near-zero step skips the cast and movement, and the lifetime check as well, for
            // that frame.
            if (distance < 0.0001f)
                return;

            Vector3 direction = step / distance;
            // The cast covers exactly this frame's step, so a fast rocket cannot pass through thin
            // colliders between frames.
            if (TryFindImpact(transform.position, direction, distance, out Vector3 impact))
            {
                Explode(impact);
                return;
            }

            transform.position += step;
            // The guard avoids LookRotation on a near-zero vector.
            if (velocity.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(velocity);
            if (age >= MaxLife)
                Explode(transform.position);
        }

        // Sphere-cast along the step, triggers included, and take the nearest
        // hit that is not the shooter's. A hit already overlapping at the start
        // counts only when it is a solid collider of a character.
        private bool TryFindImpact(Vector3 from, Vector3 direction, float distance, out Vector3 impact)
        {
            int mask = HelperFunctions.CharacterAndDefaultMask | HelperFunctions.terrainMapMask | ShotTargetRegistry.ExtraLayerMask;
            int count = Physics.SphereCastNonAlloc(from, Radius, direction, Hits, distance, mask, QueryTriggerInteraction.Collide);
            float nearest = float.MaxValue;
            impact = from;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                if (hit.collider == null || hit.distance >= nearest || IsShooterCollider(hit.collider))
                    continue;
                // A zero distance means the sphere already overlapped the collider at the start;
                // only solid character colliders count then, so the rocket does not detonate
                // inside a trigger volume or scenery.
                if (hit.distance <= 0f && (hit.collider.isTrigger || hit.collider.GetComponentInParent<Character>() == null))
                    continue;
                nearest = hit.distance;
                // With a starting overlap, hit.point is not usable, so the detonation is put at
                // the start position.
                impact = hit.distance <= 0f ? from : hit.point;
            }
            return nearest < float.MaxValue;
        }

        private bool IsShooterCollider(Collider collider)
        {
            Character character = Shooter != null ? Shooter.Character : null;
            if (character == null || collider == null)
                return false;
            if (collider.GetComponentInParent<Character>() == character)
                return true;
            Item item = collider.GetComponentInParent<Item>();
            // Also skips the item the shooter is holding, so the launcher does not stop its own
            // rocket.
            return item != null && item.holderCharacter == character;
        }

        // Detonate once: report the detonation point and flight direction to
        // the shooter when asked to, then destroy the rocket.
        private void Explode(Vector3 point)
        {
            if (exploded)
                return;
            // Set before reporting, so a second call in the same frame does nothing.
            exploded = true;
            if (ReportsImpact && Shooter != null)
                Shooter.DetonateRocket(ShotId, point, velocity.sqrMagnitude > 0.01f ? velocity.normalized : transform.forward);
            Destroy(gameObject);
        }

        /// <summary>
        /// Shared buffer for every rocket; more than 32 hits in one cast are dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
    }
}
