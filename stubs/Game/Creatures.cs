// Stand-in for the game's creatures and world objects (global namespace): the things a rocket can
// hit. Each method does the plainest thing its name says to its own object's state.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Bugfix : MonoBehaviourPun
{
    [PunRPC]
    public void RPCA_Remove() => Destroy(gameObject);
}

public class Mob : MonoBehaviourPun
{
    public enum MobState { Walking, Attacking, Dead }

    public MobState mobState { get; set; }

    [PunRPC]
    public void RPC_SyncMobState(MobState state) => mobState = state;
}

public class Beetle : Mob { }

public class Scorpion : Mob { }

public class Spider : MonoBehaviourPun
{
    public GameObject spider;
    public Character targetPlayer;

    [PunRPC]
    public void RPCA_LetGo() => targetPlayer = null;
}

public class SpiderTrigger : MonoBehaviour
{
    public Spider spider;
}

public class SpiderManager : MonoBehaviour
{
    public static SpiderManager instance;
    public List<Spider> spiders = new();

    void Awake() => instance = this;

    public void Unregister(Spider spider) => spiders.Remove(spider);
}

public class Condor : MonoBehaviour
{
    public PhotonView view;
    public Rigidbody rb;
    public Animator anim;
    public GameObject carryTrigger;
    public Character target;

    public void GiveUp() => target = null;
}

public class Antlion : MonoBehaviour
{
    public PhotonView view;
    public GameObject head;
    public GameObject slideObj;
    public Animator anim;
    public bool inactive;

    public void DoInactive() => inactive = true;
}

public class FrogTongue : MonoBehaviourPun
{
    public enum FrogActionType { Attack, Grab, Settle }

    public Item mobItem;
    public Character _targetCharacter;

    public void LetGo() => _targetCharacter = null;

    [PunRPC]
    public void RPCA_FrogAction(PhotonView targetView, FrogActionType action, Vector3 direction)
    {
        if (action == FrogActionType.Settle) LetGo();
    }
}

public class Beehive : MonoBehaviour
{
    public Item item;
}

public class Breakable : MonoBehaviour
{
    public bool ragdollCharacterOnBreak = true;
    public bool spawnsItemsKinematic = true;
    public bool broken;

    /// <summary>Breaks the object and removes it.</summary>
    public void Break(Collision collision)
    {
        broken = true;
        Destroy(gameObject);
    }
}

public class BreakableEgg : Breakable { }

public class SlipperyJellyfishRelay : MonoBehaviour
{
    public PhotonView view;
}

public class SlipperyJellyfish : MonoBehaviour
{
    public SlipperyJellyfishRelay relay;
}

public class TumbleWeed : MonoBehaviourPun
{
    public Rigidbody rig;

    void Awake() => rig = GetComponent<Rigidbody>();
}

public class BeeSwarm : MonoBehaviourPun
{
    public ParticleSystem beeParticles;
    public ParticleSystemForceField beeForceField;
    public bool dispersing;

    /// <summary>The swarm breaks up and is removed a few seconds later.</summary>
    [PunRPC]
    public void DisperseRPC()
    {
        dispersing = true;
        Destroy(gameObject, 3f);
    }
}

public class BingBong : MonoBehaviour { }

public class Action_AskBingBong : ItemAction
{
    [Serializable]
    public class BingBongResponse
    {
        public string subtitleID = "";
        public SFX_Instance sfx;
    }

    public BingBongResponse[] responses = new BingBongResponse[0];
    public Animator squishAnim;
    public SFX_Instance squeak;
    public GameObject subtitles;
    public AudioSource source;
    public Coroutine subtitleRoutine;
    public string subtitle = "";
    public int lastAsked = -1;

    public override void RunAction() => Ask(UnityEngine.Random.Range(0, responses.Length), true);

    public void Ask(int index, bool sendRpc)
    {
        lastAsked = index;
        subtitle = responses[index].subtitleID;
    }

    public IEnumerator SubtitleRoutine(string subtitleID)
    {
        subtitle = subtitleID;
        yield return new WaitForSeconds(2f);
        subtitle = "";
    }
}

public class TiedBalloon : MonoBehaviourPun
{
    /// <summary>The balloon bursts and is gone.</summary>
    public void Pop() => Destroy(gameObject);
}

public class Balloon : MonoBehaviour
{
    public Item item;
    public GameObject popParticle;
}

public class Mandrake : MonoBehaviour
{
    public Item item;
}

public class StatusEmitter : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
}
