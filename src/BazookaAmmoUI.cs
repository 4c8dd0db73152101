/*
 * Shows the remaining bazooka shots as " (n)" after item names and the main interact prompt, using
 * two Harmony postfixes that share TryGetRemaining. Refresh redraws the inventory names, the
 * temporary item and the prompts so a new count is read again.
 */
using HarmonyLib;
using UnityEngine;

namespace Peak.Bazooka;

internal static class BazookaAmmoUI
{
    internal static void Refresh()
    {
        if (GUIManager.instance == null)
            return;
        if (GUIManager.instance.items != null)
            foreach (InventoryItemUI ui in GUIManager.instance.items)
                ui?.UpdateNameText();
        GUIManager.instance.temporaryItem?.UpdateNameText();
        GUIManager.instance.UpdateItemPrompts();
    }

    internal static bool TryGetRemaining(Item item, ItemInstanceData data, out int remaining)
    {
        remaining = 0;
        // Returns false, leaving text unchanged, for items without Action_Gun, when shots are
        // infinite, or when totalUses is not positive.
        if (item == null || item.GetComponent<Action_Gun>() == null || Plugin.InfiniteShots || item.totalUses <= 0)
            return false;

        // Instance data comes first; a negative value counts as unset and falls back to the item's
        // data, then to totalUses. For example, with no data and totalUses 5 the name gets " (5)".
        if (data != null && data.TryGetDataEntry(DataEntryKey.Uses, out OptionableIntItemData instanceUses) &&
            instanceUses.HasData && instanceUses.Value >= 0)
        {
            remaining = instanceUses.Value;
            return true;
        }

        OptionableIntItemData itemUses = item.GetData<OptionableIntItemData>(DataEntryKey.Uses);
        remaining = itemUses.HasData && itemUses.Value >= 0 ? itemUses.Value : item.totalUses;
        return true;
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.GetItemName))]
internal static class BazookaNamePatch
{
    [HarmonyPostfix]
    private static void AppendShots(Item __instance, ItemInstanceData data, ref string __result)
    {
        if (BazookaAmmoUI.TryGetRemaining(__instance, data, out int remaining))
            __result = $"{__result} ({remaining})";
    }
}

[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.GetMainInteractPrompt))]
internal static class BazookaPromptPatch
{
    [HarmonyPostfix]
    private static void AppendShots(Item item, ref string __result)
    {
        // The prompt has no instance data, so null sends the lookup to the item's own data.
        if (BazookaAmmoUI.TryGetRemaining(item, null, out int remaining))
            __result = $"{__result} ({remaining})";
    }
}
