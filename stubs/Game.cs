// Stand-in for the game's own classes (the round, players, HUD, terminal, time of day, items).
// Plain objects with the members the plug-in calls; the terminal resolves typed "verb noun" lines
// through its keywords and buys with the group's credits, the round manager keeps the noises it hears.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using GameNetcodeStuff;

/// <summary>
/// Runs game objects whose Awake methods set a static Instance and fill in missing defaults, and
/// links ship upgrades registered through the LethalLib imitation into both the round and the
/// terminal. StartOfRound.Awake adds every registered upgrade to its unlockables list once, and
/// Terminal.Awake then turns each into a lowercase, hyphenated noun whose buy node stores that
/// upgrade's index in the list. The round must therefore wake first, or the index is -1 and buying
/// answers "[Not available.]". A purchase checks the unlocked flags and the credits, then subtracts
/// the price (60 credits buying a 25-credit upgrade leave 35) and marks the upgrade unlocked
/// through BuyShipUnlockableServerRpc. A noun typed alone resolves through its default verb, so
/// "big-lamp" and "buy big-lamp" give the same text.
/// </summary>
public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "41 Experimentation";
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public GameObject spawnPrefab;
}

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }

public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType;
    public TerminalNode shopSelectionNode;
    public bool alwaysInStock, IsPlaceable, canBeStored, spawnPrefab, alreadyUnlocked, hasBeenUnlockedByPlayer;
    public int maxNumber;
}

public class UnlockablesList : ScriptableObject { public List<UnlockableItem> unlockables = new List<UnlockableItem>(); }

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isInShipRoom, isInElevator, isHeld, isPocketed;
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
    public AudioClip[] flashlightClips;
}

public class WalkieTalkie : GrabbableObject { public MeshRenderer mainObjectRenderer; }

public class BoomboxItem : GrabbableObject { public AudioClip[] musicAudios; }

public class VehicleController : MonoBehaviour { public AudioClip[] radioClips; }

public class BuyableVehicle { public string vehicleDisplayName; public GameObject vehiclePrefab, secondaryPrefab; }

public class TransformAndName
{
    public Transform transform;
    public string name;
    public TransformAndName(Transform t, string n) { transform = t; name = n; }
}

/// <summary>The ship's map screen: a camera looking at the radar target.</summary>
public class ManualCameraRenderer : MonoBehaviour
{
    public Camera cam;
    public Material onScreenMat;
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public int targetTransformIndex;

    public void SwitchRadarTargetForward(bool callRPC)
    {
        if (radarTargets.Count == 0) return;
        targetTransformIndex = (targetTransformIndex + 1) % radarTargets.Count;
        if (cam != null && radarTargets[targetTransformIndex].transform != null)
            cam.transform.position = radarTargets[targetTransformIndex].transform.position + Vector3.up * 20f;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OpenQuickMenu() { isMenuOpen = true; }
    public void CloseQuickMenu() { isMenuOpen = false; }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType;
    public int itemCost;
    public int shipUnlockableID = -1;
    public bool buyUnlockable;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun() { }
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalKeyword defaultVerb;
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject { public TerminalKeyword[] allKeywords = new TerminalKeyword[0]; }

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
    public int groupCredits = 60;
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
    public string currentText = "";

    private void Awake()
    {
        if (terminalNodes == null)
        {
            terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            var buy = ScriptableObject.CreateInstance<TerminalKeyword>(); buy.word = "buy"; buy.isVerb = true;
            var info = ScriptableObject.CreateInstance<TerminalKeyword>(); info.word = "info"; info.isVerb = true;
            terminalNodes.allKeywords = new[] { buy, info };
        }
        LethalLib.Modules.Unlockables.AddToTerminal(this);
    }

    private void Start() { }

    internal TerminalKeyword Find(string word, bool verb) =>
        Array.Find(terminalNodes.allKeywords, k => k != null && k.word == word && k.isVerb == verb);

    /// <summary>Takes a typed line, resolves it as "verb noun" (or a noun alone through its default verb) and returns the text shown.</summary>
    public string Submit(string line)
    {
        string[] parts = (line ?? "").Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        TerminalKeyword verb = parts.Length > 0 ? Find(parts[0], true) : null;
        TerminalKeyword noun = parts.Length > 1 ? Find(parts[1], false) : parts.Length == 1 ? Find(parts[0], false) : null;
        if (verb == null && noun != null) verb = noun.defaultVerb;
        TerminalNode node = null;
        if (verb != null && noun != null && verb.compatibleNouns != null)
            foreach (CompatibleNoun cn in verb.compatibleNouns) if (cn != null && cn.noun == noun) { node = cn.result; break; }
        currentText = node == null ? "[There was no action supplied with the word.]" : LoadNode(node);
        return currentText;
    }

    private string LoadNode(TerminalNode node)
    {
        if (!node.buyUnlockable) return node.displayText;
        var round = StartOfRound.Instance;
        if (round == null || node.shipUnlockableID < 0 || node.shipUnlockableID >= round.unlockablesList.unlockables.Count) return "[Not available.]";
        UnlockableItem u = round.unlockablesList.unlockables[node.shipUnlockableID];
        if (u.hasBeenUnlockedByPlayer || u.alreadyUnlocked) return "This has already been unlocked for your ship!";
        if (groupCredits < node.itemCost) return "You could not afford these items!\nYour balance is $" + groupCredits + ". Total cost of these items is $" + node.itemCost + ".";
        groupCredits -= node.itemCost;
        round.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits);
        return node.displayText.Replace("[totalCost]", "$" + node.itemCost) + "\nYour new balance is $" + groupCredits + ".";
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public bool currentDayTimeStarted;
    public float normalizedTimeOfDay;
    public int numberOfHours = 18;
    public int quotaFulfilled, profitQuota = 130, daysUntilDeadline = 3, timesFulfilledQuota;
    private void Awake() { Instance = this; }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    private void Awake() { Instance = this; }

    /// <summary>The day runs from 6 AM over numberOfHours; the clock shows the time of day reached.</summary>
    public string GetClockTimeFormatted(float timeNormalized, float numberOfHours, bool createNewLine = true)
    {
        int minutes = (int)(timeNormalized * (60f * numberOfHours)) + 360;
        int h = minutes / 60 % 24, m = minutes % 60;
        string ampm = h < 12 ? "AM" : "PM";
        int h12 = h % 12 == 0 ? 12 : h % 12;
        return $"{h12}:{m:00}{(createNewLine ? "\n" : " ")}{ampm}";
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    private void Awake() { Instance = this; }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }
    public AudioMixer diageticMixer;
    private void Awake() { Instance = this; }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    /// <summary>Every noise heard, for the host to show.</summary>
    public readonly List<string> Noises = new List<string>();
    private void Awake() { Instance = this; }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        Noises.Add($"noise {noiseID} at {noisePosition} range {noiseRange:0.#} loudness {noiseLoudness:0.##}");
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;
    public ManualCameraRenderer mapScreen;
    public SelectableLevel currentLevel;
    public AudioListener audioListener;
    public Dissonance.DissonanceComms voiceChatModule;
    public bool hangarDoorsClosed = true, inShipPhase = true;
    public int collidersAndRoomMaskAndDefault = 1;

    private void Awake()
    {
        Instance = this;
        if (unlockablesList == null) unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        if (allItemsList == null) allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        LethalLib.Modules.Unlockables.AddToRound(this);
    }

    private void Start() { }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>Gives each player's voice its in-world, 3D settings back.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdatePlayerVoiceEffects()
    {
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p == null || p.currentVoiceChatAudioSource == null) continue;
            p.currentVoiceChatAudioSource.spatialBlend = p.isPlayerDead ? 0f : 1f;
            if (p.currentVoiceChatIngameSettings != null) { p.currentVoiceChatIngameSettings.set2D = p.isPlayerDead; p.currentVoiceChatIngameSettings.overridingLowPass = false; }
            if (p.currentVoiceChatAudioSource.GetComponent<AudioHighPassFilter>() is AudioHighPassFilter hp) hp.enabled = false;
            if (p.voicePlayerState != null) p.voicePlayerState.Volume = p.isPlayerDead ? 0f : 1f;
        }
    }

    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        unlockablesList.unlockables[unlockableID].hasBeenUnlockedByPlayer = true;
    }
}

/// <summary>The game's per-player voice settings object.</summary>
public class OccludeAudio : MonoBehaviour { public bool set2D, overridingLowPass; public float lowPassOverride = 20000f; }

/// <summary>A monster; a player caught in its animation holds it.</summary>
public class EnemyAI : MonoBehaviour { }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId, actualClientId, playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerDead, isPlayerControlled, isInHangarShipRoom = true, isInElevator, isTypingChat, inTerminalMenu, inSpecialMenu;
        public bool isHoldingObject, isGrabbingObjectAnimation, isClimbingLadder, inVehicleAnimation, inSpecialInteractAnimation, performingEmote;
        public EnemyAI inAnimationWithEnemy;
        public QuickMenuManager quickMenuManager;
        public GrabbableObject currentlyHeldObjectServer;
        public Transform serverItemHolder, playerGlobalHead, playerEye;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public AudioSource currentVoiceChatAudioSource;
        public Dissonance.VoicePlayerState voicePlayerState;
        public OccludeAudio currentVoiceChatIngameSettings;
        public Light helmetLight;
        public Light[] allHelmetLights = new Light[0];
        public TMPro.TextMeshProUGUI cursorTip;
        public UnityEngine.UI.Image cursorIcon;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public int currentItemSlot;

        /// <summary>The local player's input: Esc opens the quick menu, the wheel switches item slots.</summary>
        private void Update()
        {
            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController != this) return;
            if (Keyboard.current[Key.Escape].wasPressedThisFrame && quickMenuManager != null && !inTerminalMenu)
            {
                if (quickMenuManager.isMenuOpen) quickMenuManager.CloseQuickMenu(); else quickMenuManager.OpenQuickMenu();
            }
            float wheel = Mouse.current.scroll.ReadValue().y;
            if (wheel != 0f) ScrollMouse_performed(wheel);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ScrollMouse_performed(float value)
        {
            if (quickMenuManager != null && quickMenuManager.isMenuOpen) return;
            currentItemSlot = (currentItemSlot + (value > 0f ? 1 : 3)) % 4;
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.MaskableGraphic { public string text = ""; }
}

namespace LethalLib.Modules
{
    public enum StoreType { None, ShipUpgrade, Decor }

    /// <summary>Registers ship upgrades: they join the round's unlockables and the terminal's words.</summary>
    public static class Unlockables
    {
        private sealed class Entry { public UnlockableItem Item; public TerminalNode Info; public int Price; }
        private static readonly List<Entry> registered = new List<Entry>();

        /// <summary>
        /// In this stub storeType, buyNode1 and buyNode2 are ignored; only the unlockable, its info
        /// node and the price are kept. LethalLib itself uses the store type to list the item
        /// either as a ship upgrade or as decor.
        /// </summary>
        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            registered.Add(new Entry { Item = unlockable, Info = itemInfo, Price = price });
            if (StartOfRound.Instance != null) AddToRound(StartOfRound.Instance);
        }

        internal static void AddToRound(StartOfRound round)
        {
            foreach (Entry e in registered)
                if (!round.unlockablesList.unlockables.Contains(e.Item)) round.unlockablesList.unlockables.Add(e.Item);
        }

        internal static void AddToTerminal(Terminal t)
        {
            TerminalKeyword buy = t.Find("buy", true), info = t.Find("info", true);
            var words = new List<TerminalKeyword>(t.terminalNodes.allKeywords);
            foreach (Entry e in registered)
            {
                string word = e.Item.unlockableName.ToLowerInvariant().Replace(" ", "-");
                if (t.Find(word, false) != null) continue;
                var noun = ScriptableObject.CreateInstance<TerminalKeyword>();
                noun.word = word; noun.defaultVerb = buy;
                var bought = ScriptableObject.CreateInstance<TerminalNode>();
                bought.buyUnlockable = true; bought.itemCost = e.Price;
                bought.shipUnlockableID = StartOfRound.Instance != null ? StartOfRound.Instance.unlockablesList.unlockables.IndexOf(e.Item) : -1;
                bought.displayText = "Ordered the " + e.Item.unlockableName + "! [totalCost]";
                buy.compatibleNouns = Append(buy.compatibleNouns, new CompatibleNoun(noun, bought));
                if (e.Info != null) info.compatibleNouns = Append(info.compatibleNouns, new CompatibleNoun(noun, e.Info));
                words.Add(noun);
            }
            t.terminalNodes.allKeywords = words.ToArray();
        }

        private static CompatibleNoun[] Append(CompatibleNoun[] a, CompatibleNoun c)
        {
            var l = new List<CompatibleNoun>(a ?? new CompatibleNoun[0]) { c };
            return l.ToArray();
        }
    }
}

namespace Dissonance
{
    public class VoicePlayerState { public float Volume = 1f; }

    /// <summary>The voice chat: hands generated microphone samples (a soft tone) to its subscribers each frame.</summary>
    public class DissonanceComms : MonoBehaviour
    {
        private readonly List<Audio.Capture.IMicrophoneSubscriber> subs = new List<Audio.Capture.IMicrophoneSubscriber>();
        private readonly NAudio.Wave.WaveFormat format = new NAudio.Wave.WaveFormat(48000, 1);
        private double phase;

        public void SubscribeToRecordedAudio(Audio.Capture.IMicrophoneSubscriber s) { if (!subs.Contains(s)) subs.Add(s); }
        public void UnsubscribeFromRecordedAudio(Audio.Capture.IMicrophoneSubscriber s) { subs.Remove(s); }

        private void Update()
        {
            if (subs.Count == 0) return;
            var buf = new float[Math.Max(1, (int)(format.SampleRate * Time.unscaledDeltaTime))];
            for (int i = 0; i < buf.Length; i++) { buf[i] = 0.2f * (float)Math.Sin(phase); phase += 2 * Math.PI * 220 / format.SampleRate; }
            foreach (var s in subs.ToArray()) s.ReceiveMicrophoneData(new ArraySegment<float>(buf), format);
        }
    }
}

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, NAudio.Wave.WaveFormat format);
        void Reset();
    }
}

namespace Steamworks
{
    /// <summary>Steam is a sign-in service and is not rebuilt: the client is never valid.</summary>
    public static class SteamClient { public static bool IsValid => false; }

    public static class SteamFriends
    {
        /// <summary>
        /// In this stub the task always completes with null. Facepunch.Steamworks fetches the
        /// user's large avatar image instead, and gives null only when no image can be loaded.
        /// </summary>
        public static System.Threading.Tasks.Task<Data.Image?> GetLargeAvatarAsync(SteamId steamid) => System.Threading.Tasks.Task.FromResult<Data.Image?>(null);
    }

    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong v) => new SteamId { Value = v };
    }
}

namespace Steamworks.Data
{
    public struct Image { public uint Width, Height; public byte[] Data; }
}
