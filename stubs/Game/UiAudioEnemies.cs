// Stand-in for the game's HUD, truck screen, sound, voice and enemy classes: ItemInfoExtraUI, OverchargeRoundBarUI, TruckScreenText, Sound, AudioLowPassLogic, PlayerVoiceChat, TTSVoice, Enemy, EnemyParent, EnemyHunter, EnemySetup.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The prompt line in the middle of the HUD: shown while it is refreshed, hidden shortly after.</summary>
public class ItemInfoExtraUI : MonoBehaviour
{
    public static ItemInfoExtraUI instance;

    public TextMeshProUGUI Text;
    public float messageTimer;
    public string messagePrev = "prev";

    private void Awake()
    {
        instance = this;
        if (Text == null)
        {
            Text = GetComponentInChildren<TextMeshProUGUI>(true);
        }
    }

    public void ItemInfoText(string message, Color color)
    {
        if (message != messagePrev)
        {
            Text.text = message;
            messagePrev = message;
        }
        Text.color = color;
        messageTimer = 0.2f;
    }

    public void Hide()
    {
        Text.text = "";
        messagePrev = "";
    }

    private void Update()
    {
        if (messageTimer > 0f)
        {
            messageTimer -= Time.deltaTime;
            if (messageTimer <= 0f)
            {
                Hide();
            }
        }
    }
}

/// <summary>The round charge bar of the HUD.</summary>
public class OverchargeRoundBarUI : MonoBehaviour
{
    public Image roundBar;
}

/// <summary>The truck's chat screen.</summary>
public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;

    public TextMeshProUGUI chatMessage;
    public GameObject staticGrabCollider;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>A game sound: a set of clips played one-shot at a point, or as a loop on its own source.</summary>
[System.Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public AudioSource Source;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds.Length == 0)
        {
            return null;
        }
        var go = new GameObject("Sound One Shot");
        go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = Sounds[Random.Range(0, Sounds.Length)];
        source.volume = Volume * volumeMultiplier;
        source.spatialBlend = 1f;
        source.Play();
        Object.Destroy(go, source.clip.length + 0.1f);
        return source;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier = 1f)
    {
        if (Source == null)
        {
            return;
        }
        if (playing && !Source.isPlaying)
        {
            if (Source.clip == null && Sounds.Length > 0)
            {
                Source.clip = Sounds[0];
            }
            Source.loop = true;
            Source.volume = Volume;
            Source.Play();
        }
        else if (!playing && Source.isPlaying)
        {
            Source.Stop();
        }
    }
}

/// <summary>Muffles a source behind walls; Volume is the source's own loudness.</summary>
public class AudioLowPassLogic : MonoBehaviour
{
    public float Volume = 1f;
    public bool volumeFetched;

    private void Start()
    {
        var source = GetComponent<AudioSource>();
        if (source != null)
        {
            Volume = source.volume;
            volumeFetched = true;
        }
    }
}

/// <summary>A player's voice: its speaker source and the players its voice is sent to.</summary>
public class PlayerVoiceChat : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public AudioSource audioSource;
    public AudioLowPassLogic lowPassLogic;
    public bool isTalking;
    public HashSet<int> voiceTargetPunActors = new HashSet<int>();
    private float resolveTimer;

    private void Awake()
    {
        voiceTargetPunActors = new HashSet<int>();
        photonView = GetComponent<PhotonView>();
        audioSource = GetComponent<AudioSource>();
        lowPassLogic = GetComponent<AudioLowPassLogic>();
        if (playerAvatar == null)
        {
            playerAvatar = GetComponentInParent<PlayerAvatar>();
        }
        if (RunManager.instance != null)
        {
            RunManager.instance.voiceChats.Add(this);
        }
    }

    private void OnDestroy()
    {
        if (RunManager.instance != null)
        {
            RunManager.instance.voiceChats.Remove(this);
        }
    }

    /// <summary>Twice a second the own voice's targets are resolved afresh and given to the recorder; a player talks while their voice is sent or heard.</summary>
    private void Update()
    {
        resolveTimer -= Time.deltaTime;
        if (resolveTimer <= 0f && photonView != null && photonView.IsMine)
        {
            resolveTimer = 0.5f;
            voiceTargetPunActors.Clear();
            VoiceTargetPlayersResolve();
            GetComponent<Recorder>().TargetPlayers = voiceTargetPunActors.ToArray();
        }
        isTalking = GetComponent<Recorder>().IsCurrentlyTransmitting || GetComponent<Speaker>().IsPlaying;
    }

    /// <summary>Adds the other players within voice range to the voice targets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VoiceTargetPlayersResolve()
    {
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (player == null || player == playerAvatar || player.photonView == null)
            {
                continue;
            }
            if (Vector3.Distance(player.transform.position, transform.position) < 30f)
            {
                voiceTargetPunActors.Add(player.photonView.OwnerActorNr);
            }
        }
    }
}

/// <summary>Text-to-speech voice of a player.</summary>
public class TTSVoice : MonoBehaviour
{
}

/// <summary>An enemy's body; enemies are indexed in the order they appeared.</summary>
public class Enemy : MonoBehaviour
{
    internal static readonly List<Enemy> spawned = new List<Enemy>();

    private void Awake()
    {
        spawned.Add(this);
    }

    private void OnDestroy()
    {
        spawned.Remove(this);
    }
}

/// <summary>The root of a spawned enemy.</summary>
public class EnemyParent : MonoBehaviour
{
}

/// <summary>The Huntsman's behaviour (it does not hunt here).</summary>
public class EnemyHunter : MonoBehaviour
{
}

/// <summary>What to spawn for one enemy kind.</summary>
public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}
