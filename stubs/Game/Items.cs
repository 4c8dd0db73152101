// Stand-in for the game's items (global namespace and Zorro.Core): items and their actions, item
// data, cooking, the AntiZooka and dynamite, the item catalog, the UI prompts, camera shake, sound
// and localized text. Each method does the plainest thing its name says to its own object's state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>A game-wide asset, loaded from the resources under its type's name.</summary>
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        static T instance;
        public static T Instance => instance != null ? instance : instance = Resources.Load<T>(typeof(T).Name);
    }
}

public class ItemDatabase : Zorro.Core.SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new();
}

public enum ItemState { Ground, Held, InBackpack }

public enum DataEntryKey { Uses }

public abstract class DataEntryValue { }

[Serializable]
public class OptionableIntItemData : DataEntryValue
{
    public bool HasData;
    public int Value;
}

public class ItemInstanceData
{
    public Dictionary<DataEntryKey, DataEntryValue> data = new();

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out DataEntryValue entry) ? entry as T : null;
        return value != null;
    }
}

public class Item : MonoBehaviourPun
{
    [Serializable]
    public class ItemUIData
    {
        public string itemName = "";
        public Texture2D icon;
        public bool hideFuel;
        public bool hasMainInteract;
        public string mainInteractPrompt = "";
    }

    public ItemUIData UIData = new();
    public Vector3 defaultPos;
    public Vector3 defaultForward = Vector3.forward;
    public float usingTimePrimary;
    public bool showUseProgress = true;
    public int totalUses = -1;
    public int carryWeight = 1;
    public Antigrav antigrav;

    [NonSerialized] public ItemInstanceData data = new();
    [NonSerialized] public Character holderCharacter;
    [NonSerialized] public ItemState itemState;
    [NonSerialized] public Rigidbody rig;
    [NonSerialized] public ItemCooking cooking;

    void Awake()
    {
        rig = GetComponent<Rigidbody>();
        cooking = GetComponent<ItemCooking>();
    }

    public Vector3 Center() => transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetItemName(ItemInstanceData data = null) => LocalizedText.GetText(UIData.itemName);

    public bool HasData(DataEntryKey key) => data.data.ContainsKey(key);

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (!data.TryGetDataEntry(key, out T value))
            data.data[key] = value = new T();
        return value;
    }

    /// <summary>Another player's copy of this item's data.</summary>
    [PunRPC]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData) => data = instanceData;

    /// <summary>The game's primary use of a held item: its actions flagged OnPressed run.</summary>
    public void StartUsePrimary()
    {
        foreach (ItemAction action in GetComponents<ItemAction>())
            if (action.OnPressed && action.enabled) action.RunAction();
    }

    /// <summary>Uses the item up: it leaves its holder's hand and is removed.</summary>
    [PunRPC]
    public void Consume(int consumerID)
    {
        if (holderCharacter != null && holderCharacter.data.currentItem == this) holderCharacter.data.currentItem = null;
        holderCharacter = null;
        Destroy(gameObject);
    }

    public void SetKinematicNetworked(bool value)
    {
        if (rig != null) rig.isKinematic = value;
    }

    public void ClearDataFromBackpack()
    {
        if (itemState == ItemState.InBackpack) itemState = ItemState.Ground;
    }
}

public abstract class ItemAction : MonoBehaviourPun
{
    public bool OnPressed;
    public bool OnHeld;
    public bool OnReleased;
    public bool OnCastFinished;
    public Item item;

    public Character character => item != null ? item.holderCharacter : null;

    protected virtual void Awake() => item = GetComponent<Item>();

    public abstract void RunAction();
}

public class Action_Antizooka : ItemAction
{
    public Vector3 recoilPos;
    public float shakeAmount = 5f;
    public SFX_Instance sfx;
    [NonSerialized] public bool charging;

    public override void RunAction()
    {
        PlayChargeFX();
        RPCA_Shoot();
        StopChargeFX();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlayChargeFX() => charging = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StopChargeFX() => charging = false;

    /// <summary>The stock shot: a shake and the shot sound.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPCA_Shoot()
    {
        GamefeelHandler.instance.AddPerlinShakeProximity(transform.position, shakeAmount, 0.3f, 15f, 10f);
        if (sfx != null) sfx.Play(transform.position);
    }
}

public class Action_RaycastSpawnSomething : ItemAction
{
    public Transform rayOrigin;
    public override void RunAction() { }
}

public class Action_ReduceUses : ItemAction
{
    public override void RunAction() { }
}

public class Action_ApplyAntigrav : ItemAction
{
    public override void RunAction()
    {
        if (item.antigrav != null) item.antigrav.enabled = true;
    }
}

public class Antigrav : MonoBehaviour
{
    public float intensity = 1f;
}

public class ItemUseFeedback : MonoBehaviour
{
    public SFX_Instance sfxUsed;
}

public class LootData : MonoBehaviour
{
    public static Dictionary<string, float> AllSpawnWeightData;
    public string spawnLocations = "Everywhere";
    public string Rarity = "Common";
    public bool banInSolo;
}

[Serializable]
public class AdditionalCookingBehavior { }

[Serializable]
public class CookingBehavior_ReplaceItem : AdditionalCookingBehavior
{
    public Item replaceWithItem;
    public bool cookNewItem;
}

public class ItemCooking : MonoBehaviour
{
    public bool canBeCooked = true;
    public int preCooked;
    public AdditionalCookingBehavior[] additionalCookingBehaviors = new AdditionalCookingBehavior[0];
    [NonSerialized] public int timesCookedLocal;

    public void FinishCooking() => timesCookedLocal++;
}

public class Dynamite : MonoBehaviourPun
{
    public GameObject explosionPrefab;
    public Item item;
    [NonSerialized] public bool exploded;

    void Awake() => item = GetComponent<Item>();

    [PunRPC]
    public void RPC_Explode()
    {
        exploded = true;
        if (explosionPrefab != null) Instantiate(explosionPrefab, transform.position, Quaternion.identity);
    }
}

public class ExplosionEffect : MonoBehaviour
{
    public GameObject explosionOrb;
    public float baseScale = 1f;
    public float explosionRadius = 5f;
    public int explosionPointCount = 5;
    public int subExplosionPointCount = 3;
    public float minDelay;
    public float maxDelay = 0.3f;
}

public class AOE : MonoBehaviour { }

public class RemoveAfterSeconds : MonoBehaviour
{
    public float seconds = 5f;
    public bool shrink;
    public bool photonRemove;
    float age;

    void Update()
    {
        age += Time.deltaTime;
        if (age >= seconds)
        {
            if (photonRemove && PhotonNetwork.InRoom) PhotonNetwork.Destroy(gameObject);
            else Destroy(gameObject);
            enabled = false;
        }
    }
}

public class EventOnItemCollision : MonoBehaviour
{
    public int timesTriggered;

    public void TriggerEvent() => timesTriggered++;
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    void Awake() => instance = this;
}

public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;
    public readonly List<(Vector3 position, float amount)> shakes = new();

    void Awake() => instance = this;

    public void AddPerlinShakeProximity(Vector3 position, float amount, float duration = 0.3f, float scale = 15f, float range = 10f) =>
        shakes.Add((position, amount));
}

public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips = new AudioClip[0];

    public void Play(Vector3 position)
    {
        if (SFX_Player.instance != null) SFX_Player.instance.PlaySFX(this, position);
    }
}

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;
    public readonly List<(SFX_Instance sfx, Vector3 position)> played = new();

    void Awake() => instance = this;

    public void PlaySFX(SFX_Instance sfx, Vector3 position, Transform followTransform = null) => played.Add((sfx, position));
}

public class InventoryItemUI : MonoBehaviour
{
    public Item item;
    public string nameText = "";

    public void UpdateNameText() => nameText = item != null ? item.GetItemName(item.data) : "";
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public InventoryItemUI[] items = new InventoryItemUI[0];
    public InventoryItemUI temporaryItem;
    public string mainInteractPrompt = "";

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetMainInteractPrompt(Item item) => LocalizedText.GetText(item.UIData.mainInteractPrompt);

    /// <summary>The prompt for what the local scout holds.</summary>
    public void UpdateItemPrompts()
    {
        Item held = Character.localCharacter != null ? Character.localCharacter.data.currentItem : null;
        mainInteractPrompt = held != null && held.UIData.hasMainInteract ? GetMainInteractPrompt(held) : "";
    }
}

public static class LocalizedText
{
    public enum Language { English, French, Italian, German, SpanishSpain, SpanishLatam, BRPortuguese, Russian, Ukrainian, SimplifiedChinese, TraditionalChinese, Japanese, Korean, Polish, Turkish }

    public static Language CURRENT_LANGUAGE = Language.English;
    public static Dictionary<string, List<string>> mainTable = new();

    /// <summary>Loads the game's own table again, dropping whatever was added to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadMainTable() => mainTable = new Dictionary<string, List<string>>();

    /// <summary>The text for a key in the current language; the key itself when the table lacks it.</summary>
    public static string GetText(string key)
    {
        if (string.IsNullOrEmpty(key) || !mainTable.TryGetValue(key.ToUpperInvariant(), out List<string> row)) return key;
        int language = (int)CURRENT_LANGUAGE;
        return language < row.Count && !string.IsNullOrEmpty(row[language]) ? row[language] : row.FirstOrDefault() ?? key;
    }
}
