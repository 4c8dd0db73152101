/*
 * Adapts four kinds of game object (antlions, tied balloons, balloon items and beehives) to the
 * generic ShotTarget base. Each adapter names its kind and the ShootableRule that governs it,
 * resolves the PhotonView that identifies the target, and defines what a defeat does. Antlions are
 * deactivated directly, and ClientDefeat applies the same deactivation to the antlion found near a
 * given view. Both balloon kinds only broadcast from Defeat, and the pop itself happens in Effect.
 * Beehives are smashed through their Breakable if one is found, and destroyed otherwise.
 */
using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka
{
    internal sealed class AntlionTarget : ShotTarget<Antlion>
    {
        internal override ShotTargetKind Kind => ShotTargetKind.Antlion;
        internal override ShootableRule Rule => ShootableRules.Antlions;

        internal override bool BroadcastsDefeat => true;

        protected override PhotonView ViewOf(Antlion antlion)
        {
            // Prefers the antlion's own view field and falls back to the base lookup when it is
            // unset.
            return antlion.view != null ? antlion.view : base.ViewOf(antlion);
        }

        protected override void Defeat(Antlion antlion, ShotHit hit)
        {
            DefeatAntlion(antlion);
        }

        internal override void ClientDefeat(PhotonView view, int extra)
        {
            if (view != null)
            {
                // Near resolves the antlion from the view's object; a failed lookup reaches
                // DefeatAntlion as null, which ignores it.
                DefeatAntlion(ShotTarget.Near<Antlion>(view.gameObject));
            }
        }

        // Deactivates the antlion and hides its head, slide object and animation.
        static void DefeatAntlion(Antlion antlion)
        {
            if (antlion == null)
            {
                return;
            }
            // DoInactive runs before the component is disabled, so the antlion's own deactivation
            // still executes.
            antlion.DoInactive();
            antlion.enabled = false;
            if (antlion.head != null)
            {
                antlion.head.SetActive(false);
            }
            if (antlion.slideObj != null)
            {
                antlion.slideObj.SetActive(false);
            }
            if (antlion.anim != null)
            {
                antlion.anim.enabled = false;
            }
        }
    }

    internal sealed class TiedBalloonTarget : ShotTarget<TiedBalloon>
    {
        internal override ShotTargetKind Kind => ShotTargetKind.TiedBalloon;
        internal override ShootableRule Rule => ShootableRules.Balloons;

        protected override PhotonView ViewOf(TiedBalloon balloon)
        {
            return balloon.photonView != null ? balloon.photonView : base.ViewOf(balloon);
        }

        protected override void Defeat(TiedBalloon balloon, ShotHit hit)
        {
            // Defeat does nothing locally and only broadcasts: zero push and variant 0, since
            // Effect ignores both.
            BazookaCombat.BroadcastEffect(this, balloon, hit, Vector3.zero, 0);
        }

        protected override void Effect(TiedBalloon balloon, Vector3 push, int variant)
        {
            // Only the owner of the balloon's view calls Pop. Other receivers do nothing, and a
            // balloon without a view is never popped here.
            if (balloon.photonView != null && balloon.photonView.IsMine)
            {
                balloon.Pop();
            }
        }
    }

    internal sealed class BalloonItemTarget : ShotTarget<Balloon>
    {
        internal override ShotTargetKind Kind => ShotTargetKind.Balloon;
        internal override ShootableRule Rule => ShootableRules.Balloons;

        protected override PhotonView ViewOf(Balloon balloon)
        {
            Item item = ItemOf(balloon);
            // The owning Item's view identifies the balloon, using the same item resolution that
            // Effect uses.
            return item != null && item.photonView != null ? item.photonView : base.ViewOf(balloon);
        }

        protected override void Defeat(Balloon balloon, ShotHit hit)
        {
            BazookaCombat.BroadcastEffect(this, balloon, hit, Vector3.zero, 0);
        }

        protected override void Effect(Balloon balloon, Vector3 push, int variant)
        {
            Item item = ItemOf(balloon);
            // A missing or inactive item skips everything, including the particles.
            if (item == null || !item.gameObject.activeInHierarchy)
            {
                return;
            }
            // Local pop effect, falling back to the local character's one.
            GameObject popParticle = balloon.popParticle;
            if (popParticle == null && Character.localCharacter != null)
            {
                popParticle = Character.localCharacter.refs.balloons.popParticle;
            }
            if (popParticle != null)
            {
                Object.Instantiate(popParticle, balloon.transform.position, Quaternion.identity);
            }

            // Only the owner (or an offline game) removes the balloon: a held
            // balloon is consumed for everyone, one on the ground is destroyed.
            PhotonView view = item.photonView;
            // Offline, every client counts as owner; in a room, only the item view's owner
            // continues past this point.
            bool mine = !PhotonNetwork.InRoom || (view != null && view.IsMine);
            if (!mine)
            {
                return;
            }
            if (item.itemState == ItemState.Held)
            {
                if (PhotonNetwork.InRoom && view != null)
                {
                    // Consume with -1 is sent to all clients, so each one removes the held
                    // balloon; offline it is called directly.
                    view.RPC(nameof(Item.Consume), RpcTarget.All, -1);
                }
                else
                {
                    item.Consume(-1);
                }
            }
            else if (item.itemState == ItemState.Ground)
            {
                if (PhotonNetwork.InRoom && view != null)
                {
                    // In a room the item is removed with a networked destroy; offline a local
                    // Destroy is used.
                    PhotonNetwork.Destroy(item.gameObject);
                }
                else
                {
                    Object.Destroy(item.gameObject);
                }
            }
        }

        static Item ItemOf(Balloon balloon)
        {
            // Lookup order is the balloon's item field, then an Item on the same object, then one
            // on a parent.
            return balloon.item != null ? balloon.item : balloon.GetComponent<Item>() ?? balloon.GetComponentInParent<Item>();
        }
    }

    internal sealed class BeehiveTarget : ShotTarget<Beehive>
    {
        internal override ShotTargetKind Kind => ShotTargetKind.Beehive;
        internal override ShootableRule Rule => ShootableRules.Beehives;

        protected override PhotonView ViewOf(Beehive hive)
        {
            // Uses the item field, then an Item on the hive's object; unlike Defeat, it does not
            // search parents for a Breakable.
            Item item = hive.item != null ? hive.item : hive.GetComponent<Item>();
            return item != null && item.photonView != null ? item.photonView : base.ViewOf(hive);
        }

        protected override void Defeat(Beehive hive, ShotHit hit)
        {
            if (hive == null)
            {
                return;
            }

            Item item = hive.item != null ? hive.item : hive.GetComponent<Item>();
            // Breakable is searched on the hive, then its item, then the hive's parents; the first
            // one found wins.
            Breakable breakable = hive.GetComponent<Breakable>()
                ?? item?.GetComponent<Breakable>()
                ?? hive.GetComponentInParent<Breakable>();
            if (breakable != null)
            {
                ShotTarget.SmashBreakable(breakable);
                return;
            }

            // No breakable component resolved: destroy the hive's object.
            GameObject go = item != null ? item.gameObject : hive.gameObject;
            PhotonView photonView = hit.View;
            // The view comes from the hit first, then the item, then any PhotonView on a parent.
            if (photonView is null && item != null)
            {
                photonView = item.photonView;
            }
            if (photonView is null)
            {
                photonView = hive.GetComponentInParent<PhotonView>();
            }

            // A networked destroy needs a room and a nonzero ViewID. Otherwise only the local
            // object (the item, or else the hive) is destroyed.
            if (PhotonNetwork.InRoom && photonView != null && photonView.ViewID != 0)
            {
                PhotonNetwork.Destroy(photonView.gameObject);
            }
            else
            {
                Object.Destroy(go);
            }
        }
    }
}
