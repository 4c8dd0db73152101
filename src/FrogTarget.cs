using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace Peak.Bazooka;

/// <summary>
/// Shooting a frog kills it: release the tongue, destroy the frog item and drop frog legs in its place.
/// </summary>
internal sealed class FrogTarget : ShotTarget<FrogTongue>
{
    internal override ShotTargetKind Kind => ShotTargetKind.Frog;

    internal override ShootableRule Rule => ShootableRules.Frogs;

    // Broadcast so the frog is switched off on every client.
    internal override bool BroadcastsDefeat => true;

    internal override Component Classify(Collider collider)
    {
        var tongue = collider.GetComponentInParent<FrogTongue>();
        // Falls back to searching the whole hierarchy, for a collider that sits outside the
        // tongue's parents.
        return tongue != null ? tongue : collider.transform.root.GetComponentInChildren<FrogTongue>(true);
    }

    protected override PhotonView ViewOf(FrogTongue frog)
    {
        var item = FrogItem(frog);
        // The frog item's view goes first, since destroying that view removes the whole frog.
        if (item != null && item.photonView != null) return item.photonView;
        return frog.photonView != null ? frog.photonView : base.ViewOf(frog);
    }

    protected override void Defeat(FrogTongue frog, ShotHit hit) => DefeatFrog(frog, destroy: true);

    /// <summary>
    /// Other clients run the same defeat on their copy without destroying it: PUN destroys the object for every
    /// client once the master does, so doing it here too would destroy it twice.
    /// </summary>
    internal override void ClientDefeat(PhotonView view, int extra) => DefeatFrog(
        view != null ? Near<FrogTongue>(view.gameObject) : null, destroy: false);

    private static Item FrogItem(FrogTongue frog) =>
        frog.mobItem != null ? frog.mobItem : frog.GetComponent<Item>() ?? frog.GetComponentInParent<Item>();

    private void DefeatFrog(FrogTongue frog, bool destroy)
    {
        if (frog == null) return;

        // Only the shooter sends the release RPC; clients running ClientDefeat let go locally.
        ReleaseFrogTongue(frog, destroy);
        frog.enabled = false;

        var item = FrogItem(frog);

        // Read the cooking recipe from the frog's item, falling back to the tongue's own objects.
        var cooking = item != null ? item.cooking : frog.GetComponent<ItemCooking>() ?? frog.GetComponentInParent<ItemCooking>();
        var legsReplace = FrogLegReplace(cooking);
        var spawnPoint = item != null ? item.transform.position : frog.transform.position;

        // Runs on every client, including ones that keep their copy.
        if (item != null) item.ClearDataFromBackpack();

        if (!destroy) return;

        var view = ViewOf(frog);
        // In a room only the master destroys; a client that is not master destroys nothing and
        // still spawns the legs.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && view != null && view.ViewID != 0)
            PhotonNetwork.Destroy(view.gameObject);
        else if (!PhotonNetwork.InRoom)
            Object.Destroy(item != null ? item.gameObject : frog.gameObject);

        // Only the defeating side spawns, so a networked room gets a single set of legs.
        SpawnCookedFrogLegs(legsReplace, spawnPoint);
    }

    /// <remarks>
    /// In a room the release is sent to every client as a frog action; otherwise the tongue lets go locally.
    /// </remarks>
    private static void ReleaseFrogTongue(FrogTongue frog, bool networked)
    {
        var rpcView = frog.photonView;
        if (networked && PhotonNetwork.InRoom && rpcView != null && rpcView.ViewID != 0)
        {
            var targetView = frog._targetCharacter != null ? frog._targetCharacter.photonView : null;
            // Settle is sent with a zero vector; a null target view is passed when the frog had no
            // character.
            rpcView.RPC(nameof(FrogTongue.RPCA_FrogAction), RpcTarget.All, targetView, FrogTongue.FrogActionType.Settle, Vector3.zero);
            return;
        }

        frog.LetGo();
    }

    /// <summary>
    /// The first cooking behaviour that replaces the item with another one.
    /// </summary>
    private static CookingBehavior_ReplaceItem FrogLegReplace(ItemCooking cooking)
    {
        var behaviors = cooking != null ? cooking.additionalCookingBehaviors : null;
        if (behaviors == null) return null;
        for (var i = 0; i < behaviors.Length; i++)
        {
            // Only a replacement that names an item counts; one without an item is skipped.
            if (behaviors[i] is CookingBehavior_ReplaceItem replace && replace.replaceWithItem != null)
                return replace;
        }
        return null;
    }

    /// <summary>
    /// Spawns the frog-legs item where the frog was, through <c>PhotonNetwork.InstantiateItemRoom</c> in a room,
    /// and cooks it when the recipe asks for that.
    /// </summary>
    private static void SpawnCookedFrogLegs(CookingBehavior_ReplaceItem replace, Vector3 position)
    {
        // Without a recipe the item database is searched by name.
        var prefab = replace != null && replace.replaceWithItem != null ? replace.replaceWithItem : FindFrogLegsPrefab();
        if (prefab == null)
        {
            Plugin.Log.LogWarning("Shot a frog but could not find the frog-legs item to drop.");
            return;
        }

        // InstantiateItemRoom replicates by name.
        GameObject legs;
        if (PhotonNetwork.InRoom)
            legs = PhotonNetwork.InstantiateItemRoom(prefab.gameObject.name, position, Quaternion.identity);
        else
            legs = Object.Instantiate(prefab.gameObject, position, Quaternion.identity);

        if (legs == null)
        {
            Plugin.Log.LogWarning($"Could not spawn frog legs from '{prefab.gameObject.name}'.");
            return;
        }

        var legsItem = legs.GetComponent<Item>();
        var cooking = legsItem != null ? legsItem.cooking : legs.GetComponent<ItemCooking>();
        // A recipe decides for itself; otherwise legs are cooked only if they can be cooked and
        // were not precooked.
        var cookOnSpawn = replace != null ? replace.cookNewItem : cooking != null && cooking.canBeCooked && cooking.preCooked <= 0;
        if (cooking != null && cookOnSpawn)
            cooking.FinishCooking();
    }

    private static Item frogLegsPrefab;

    /// <remarks>
    /// Looks the frog legs up in the item database by name, preferring an uncooked entry, and caches the result.
    /// </remarks>
    private static Item FindFrogLegsPrefab()
    {
        // The cache is kept only while the item is alive; a destroyed one compares equal to null
        // and is looked up again.
        if (frogLegsPrefab != null) return frogLegsPrefab;

        var database = SingletonAsset<ItemDatabase>.Instance;
        if (database?.Objects == null) return null;

        Item anyCooked = null;
        for (var i = 0; i < database.Objects.Count; i++)
        {
            var item = database.Objects[i];
            if (item == null || !LooksLikeFrogLegs(item)) continue;

            var cooking = item.cooking;
            // An entry that is precooked or already cooked is kept only as a fallback.
            var preparedLegs = cooking != null && (cooking.preCooked > 0 || cooking.timesCookedLocal > 0);
            if (!preparedLegs)
            {
                frogLegsPrefab = item;
                return item;
            }

            anyCooked ??= item;
        }

        // May be null, in which case later calls search again.
        frogLegsPrefab = anyCooked;
        return anyCooked;
    }

    private static bool LooksLikeFrogLegs(Item item)
    {
        var name = item.name ?? "";
        var display = item.UIData?.itemName ?? "";

        // "FrogLeg", "Frog_Leg", "Frog Leg". Anything else named *Frog* is a live frog we must not hand back.
        return ContainsOrdinalIgnoreCase(name, "FrogLeg")
              || ContainsOrdinalIgnoreCase(name, "Frog_Leg")
              || ContainsOrdinalIgnoreCase(name, "Frog Leg")
              || ContainsOrdinalIgnoreCase(display, "Frog Leg")
              || ContainsOrdinalIgnoreCase(display, "FrogLeg");
    }
}
