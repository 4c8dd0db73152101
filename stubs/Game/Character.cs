// Stand-in for the game's scouts (global namespace and Peak.Afflictions): the character, its data,
// ragdoll parts, movement, held items and afflictions. Each method does the plainest thing its name
// says to its own object's state. Each fixed step the movement applies drag, movement force and
// gravity through the same methods the game calls, so patches on them take effect.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

public static class HelperFunctions
{
    public static LayerMask DefaultMask = LayerMask.GetMask("Default", "Item");
    public static LayerMask CharacterAndDefaultMask = LayerMask.GetMask("Default", "Item", "Character");
    public static LayerMask terrainMapMask = LayerMask.GetMask("Terrain", "Map");
}

public class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool isGrounded = true;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public float fallSeconds;
    public float sinceJump;
    public float sinceGrounded;
    public float currentRagdollControll = 1f;
    public Vector3 avarageVelocity;
    public Vector3 worldMovementInput_Lerp;
    public Item currentItem;
    public Character carrier;
    public Condor carrierCondor;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterRagdoll ragdoll;
    public CharacterMovement movement;
    public CharacterItems items;
    public CharacterBalloons balloons;
}

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new();

    public bool isScoutmaster;
    public CharacterData data = new();
    public CharacterRefs refs = new();

    public bool IsLocal => photonView == null || photonView.IsMine;

    /// <summary>The middle of the body: the average of the ragdoll parts.</summary>
    public Vector3 Center
    {
        get
        {
            List<Bodypart> parts = refs.ragdoll != null ? refs.ragdoll.partList : null;
            if (parts == null || parts.Count == 0) return transform.position;
            Vector3 sum = Vector3.zero;
            foreach (Bodypart part in parts) sum += part.transform.position;
            return sum / parts.Count;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        refs.afflictions = GetComponent<CharacterAfflictions>();
        refs.ragdoll = GetComponent<CharacterRagdoll>();
        refs.movement = GetComponent<CharacterMovement>();
        refs.items = GetComponent<CharacterItems>();
        refs.balloons = GetComponent<CharacterBalloons>();
        AllCharacters.Add(this);
        if (IsLocal && !isScoutmaster && localCharacter == null) localCharacter = this;
    }

    void OnDestroy() => AllCharacters.Remove(this);

    /// <summary>Ragdolls the character for that long.</summary>
    public void Fall(float seconds, float screenShake = 0f)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        data.currentRagdollControll = 0f;
    }

    /// <summary>An acceleration on every ragdoll part.</summary>
    public void AddForce(Vector3 force, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f)
    {
        float scale = Random.Range(minRandomMultiplier, maxRandomMultiplier);
        foreach (Bodypart part in refs.ragdoll.partList)
            part.AddForce(force * scale, ForceMode.Acceleration);
    }

    public void PassOutInstantly()
    {
        data.passedOut = true;
        data.fullyPassedOut = true;
    }
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new();

    void Awake() => partList = GetComponentsInChildren<Bodypart>(true).ToList();
}

public class Bodypart : MonoBehaviour
{
    public Rigidbody rig;
    public Character character;

    public Rigidbody Rig => rig;

    void Awake()
    {
        rig = GetComponent<Rigidbody>();
        character = GetComponentInParent<Character>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drag(float drag, bool ignoreRagdoll = false)
    {
        if (rig == null) return;
        float factor = ignoreRagdoll ? drag : Mathf.Lerp(1f, drag, character.data.currentRagdollControll);
        rig.linearVelocity *= factor;
        rig.angularVelocity *= factor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMovementForce(float movementForce)
    {
        AddForce(character.data.worldMovementInput_Lerp * movementForce, ForceMode.Acceleration);
    }

    public void AddForce(Vector3 force, ForceMode mode)
    {
        if (rig != null) rig.AddForce(force, mode);
    }
}

public class CharacterMovement : MonoBehaviour
{
    const float PartDrag = 0.95f;
    const float MovementForce = 10f;

    public Character character;
    public float fallDamageCap = float.MaxValue;
    public float fallDamageCapUntil;

    void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetGravityForce() => Physics.gravity;

    /// <summary>No fall takes more than maxDamage for the next seconds.</summary>
    public void CapFallDamage(float maxDamage, float seconds)
    {
        fallDamageCap = maxDamage;
        fallDamageCapUntil = Time.time + seconds;
    }

    void FixedUpdate()
    {
        CharacterData data = character.data;
        float step = Time.fixedDeltaTime;
        data.fallSeconds = Mathf.Max(0f, data.fallSeconds - step);
        if (data.fallSeconds <= 0f && !data.passedOut) data.currentRagdollControll = 1f;
        data.sinceJump += step;
        data.sinceGrounded = data.isGrounded ? 0f : data.sinceGrounded + step;

        List<Bodypart> parts = character.refs.ragdoll.partList;
        Vector3 sum = Vector3.zero;
        foreach (Bodypart part in parts)
        {
            part.Drag(PartDrag);
            part.AddMovementForce(MovementForce);
            if (!data.isGrounded) part.AddForce(GetGravityForce(), ForceMode.Acceleration);
            if (part.rig != null) sum += part.rig.linearVelocity;
        }
        if (character.refs.items != null)
        {
            character.refs.items.AddDrag(PartDrag);
            character.refs.items.AddMovementForce(MovementForce);
        }
        data.avarageVelocity = parts.Count > 0 ? sum / parts.Count : Vector3.zero;
    }
}

public class CharacterItems : MonoBehaviour
{
    public Character character;

    void Awake() => character = GetComponent<Character>();

    Rigidbody HeldRig => character.data.currentItem != null ? character.data.currentItem.rig : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDrag(float drag, float factor = 1f)
    {
        if (HeldRig == null || HeldRig.isKinematic) return;
        HeldRig.linearVelocity *= Mathf.Lerp(1f, drag, factor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMovementForce(float movementForce)
    {
        HeldRig?.AddForce(character.data.worldMovementInput_Lerp * movementForce, ForceMode.Acceleration);
    }

    /// <summary>
    /// Spawns the catalog item of that name and puts it in this character's hand, through the room
    /// when online.
    /// </summary>
    public Item SpawnItemInHand(string itemName)
    {
        Item prefab = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.Objects.FirstOrDefault(i => i != null && i.gameObject.name == itemName);
        if (prefab == null) return null;
        Vector3 hand = character.Center + character.transform.forward * 0.5f;
        GameObject spawned = PhotonNetwork.InRoom
            ? PhotonNetwork.InstantiateItemRoom(itemName, hand, Quaternion.identity)
            : Object.Instantiate(prefab.gameObject, hand, Quaternion.identity);
        spawned.name = itemName;
        Item item = spawned.GetComponent<Item>();
        item.holderCharacter = character;
        item.itemState = ItemState.Held;
        if (item.rig != null) item.rig.isKinematic = true;
        character.data.currentItem = item;
        spawned.SetActive(true);
        return item;
    }
}

public class CharacterBalloons : MonoBehaviour
{
    public GameObject popParticle;
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Drowsy, Spores }

    public float[] currentStatuses = new float[System.Enum.GetValues(typeof(STATUSTYPE)).Length];

    public void AddAffliction(Affliction affliction) => affliction.OnApplied(this);

    public void SetStatus(STATUSTYPE type, float amount, bool pushStatus = true) =>
        currentStatuses[(int)type] = Mathf.Clamp01(amount);

    public void AdjustStatus(STATUSTYPE type, float amount) =>
        currentStatuses[(int)type] = Mathf.Clamp01(currentStatuses[(int)type] + amount);
}

public class MushroomZombie : MonoBehaviourPun
{
    [PunRPC]
    public void RPC_PlaySFX(int index)
    {
        AudioSource source = GetComponentInChildren<AudioSource>();
        if (source != null) source.Play();
    }
}

public class Scoutmaster : MonoBehaviour
{
    public Character character;
    public Character currentTarget;
    public Character discovered;
    public float chillForSeconds;
    public float tpCounter;

    void Awake() => character = GetComponent<Character>();

    public void SetCurrentTarget(Character target, float forceForTime = 0f) => currentTarget = target;

    /// <summary>Warps him to his hidey spot, far below the map.</summary>
    public void TeleportFarAway() => transform.position = new Vector3(0f, -1000f, 0f);
}

namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        public abstract void OnApplied(CharacterAfflictions afflictions);
    }

    public class Affliction_AdjustStatus : Affliction
    {
        public CharacterAfflictions.STATUSTYPE statusType;
        public float statusAmount;

        public Affliction_AdjustStatus(CharacterAfflictions.STATUSTYPE statusType, float statusAmount)
        {
            this.statusType = statusType;
            this.statusAmount = statusAmount;
        }

        public override void OnApplied(CharacterAfflictions afflictions) => afflictions.AdjustStatus(statusType, statusAmount);
    }
}
