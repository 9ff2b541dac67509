// The host's part: builds the stand-in game world, loads the plug-in as BepInEx does, runs frames
// and carries out typed commands. Program.cs reads the commands; the tests drive the same Host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Built once by the constructor in a fixed order; most commands then change input devices or
    /// world fields and run frames, so the plug-in reacts before their result is read.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Number of player slots. Slot i is tied to client id i, so the local client id must be
        /// below this count.
        /// </summary>
        public const int Slots = 4;
        public StartOfRound Round;
        public Terminal Terminal;
        public NetworkManager Net;
        public PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;
        public BaseUnityPlugin Plugin;
        /// <summary>
        /// Absolute path of the data folder, fixed before any world object is created.
        /// </summary>
        public readonly string DataDir;

        /// <summary>Sets up the folders, the network and the world, loads the plug-in and starts the round.</summary>
        public Host(string dataDir, int hostPort = 0, int joinPort = 0, int credits = 150)
        {
            // A full path, so the environment variables and persistentDataPath set below hold an
            // absolute folder, whatever the working directory is later.
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            // Pictures, the profile picture and the .cfg file all stay inside the data folder.
            Environment.SetEnvironmentVariable("HOME", DataDir);
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", Path.Combine(DataDir, "Pictures"));
            Application.persistentDataPath = DataDir;
            // Set before LoadPlugin, so the plug-in's Config, created when its component is added,
            // lands in DataDir/config.
            Paths.ConfigPath = Path.Combine(DataDir, "config");

            // Networking starts before the world is built, because BuildRound reads
            // Net.LocalClientId to pick the local slot and SyncPlayers reads the connected
            // clients. A joinPort above zero makes this process a client and throws if StartClient
            // fails; otherwise it hosts on hostPort.
            Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (joinPort > 0) { if (!Net.StartClient(joinPort)) throw new InvalidOperationException("No host on port " + joinPort); }
            else Net.StartHost(hostPort);

            // The manager singletons exist before the plug-in loads and before the round object is
            // activated.
            new GameObject("EventSystem").AddComponent<EventSystem>();
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            new GameObject("SoundManager").AddComponent<SoundManager>().diageticMixer = new UnityEngine.Audio.AudioMixer();
            new GameObject("RoundManager").AddComponent<RoundManager>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            // A second plug-in object with music clips, loaded alongside the phone plug-in.
            new GameObject("MusicPlugin").AddComponent<MusicPlugin>();
            // Loaded before BuildRound activates the round object, so whatever the plug-in sets up
            // in Awake is already in place when StartOfRound runs.
            LoadPlugin();
            BuildRound();
            // Each process marks a remote player's slot as dead and uncontrolled when
            // "example.die" arrives. The payload is the single int that the "die" command writes.
            // It is registered after BuildRound because it indexes Round.allPlayerScripts.
            Net.CustomMessagingManager.RegisterNamedMessageHandler("example.die", (from, r) => { r.ReadValueSafe(out int slot); Round.allPlayerScripts[slot].isPlayerDead = true; Round.allPlayerScripts[slot].isPlayerControlled = false; });
            // Created after the plug-in is loaded, so the patched Terminal.Start runs with the
            // plug-in present.
            Terminal = new GameObject("Terminal").AddComponent<Terminal>();
            Terminal.groupCredits = credits;
            // A first frame runs before the constructor returns, so players are synced and one
            // view is rendered before any command.
            Frame();
        }

        /// <summary>Finds the [BepInPlugin] class in the plug-in's dll and creates it on a GameObject, so its Awake runs.</summary>
        private void LoadPlugin()
        {
            // The dll is looked up next to the running program, not in DataDir.
            Assembly asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CompanyPhone.dll"));
            // First throws if no class carries [BepInPlugin] and derives from BaseUnityPlugin. If
            // several do, the first in GetTypes order is taken.
            Type type = asm.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t));
            var go = new GameObject(type.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Adding the component creates the plug-in instance. It is kept so that the "config"
            // command can reach its Config.
            Plugin = (BaseUnityPlugin)go.AddComponent(type);
        }

        /// <summary>
        /// Fills the round object while it is inactive and activates it only at the end, so
        /// whatever runs on activation finds the items, players and map already wired.
        /// </summary>
        private void BuildRound()
        {
            var go = new GameObject("StartOfRound");
            go.SetActive(false);
            Round = go.AddComponent<StartOfRound>();
            Round.audioListener = new GameObject("AudioListener").AddComponent<AudioListener>();
            Round.voiceChatModule = new GameObject("Voice").AddComponent<Dissonance.DissonanceComms>();
            Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            // Order fixes the indexes: index 2 is the boombox, which the next line gives music.
            Round.allItemsList.itemsList.AddRange(new[] { Prefab<FlashlightItem>("Flashlight"), Prefab<WalkieTalkie>("Walkie-talkie"), Prefab<BoomboxItem>("Boombox") });
            // Two sine clips of six seconds each, at 330 Hz and 392 Hz.
            Round.allItemsList.itemsList[2].spawnPrefab.GetComponent<BoomboxItem>().musicAudios = new[] { Tone("BoomboxMusic3", 330f, 6f), Tone("BoomboxMusic5Zedfox", 392f, 6f) };
            // The cruiser is not kept in a field. It stays in the scene holding its radioClips.
            var car = new GameObject("Cruiser").AddComponent<VehicleController>();
            car.radioClips = new[] { Tone("Cruiser radio", 262f, 8f) };
            // Three scrap objects lie in the ship room, worth 36, 52 and 80, which totals 168.
            foreach (var (name, value) in new[] { ("Large axle", 36), ("Brass bell", 52), ("Cash register", 80) })
            {
                var scrap = new GameObject(name).AddComponent<GrabbableObject>();
                scrap.itemProperties = ScriptableObject.CreateInstance<Item>();
                scrap.itemProperties.itemName = name;
                // Chained assignment: both isScrap and isInShipRoom become true.
                scrap.itemProperties.isScrap = scrap.isInShipRoom = true;
                scrap.scrapValue = value;
            }

            // One QuickMenuManager is shared by all the players.
            var quick = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
            Round.allPlayerScripts = new PlayerControllerB[Slots];
            for (int i = 0; i < Slots; i++) Round.allPlayerScripts[i] = Player(i, quick);

            var map = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();
            map.cam = new GameObject("MapCamera").AddComponent<Camera>();
            map.cam.targetTexture = new RenderTexture(256, 256, 0);
            map.onScreenMat = new Material((Shader)null) { name = "MapScreenMat" };
            // Radar targets follow slot order, so target i is the player named "Player i+1".
            for (int i = 0; i < Slots; i++) map.radarTargets.Add(new TransformAndName(Round.allPlayerScripts[i].transform, Round.allPlayerScripts[i].playerUsername));
            Round.mapScreen = map;
            // Client id n takes slot n. A host that is client 0 takes the first slot.
            Round.localPlayerController = Round.allPlayerScripts[(int)Net.LocalClientId];
            GameNetworkManager.Instance.localPlayerController = Round.localPlayerController;
            // Tagged so that Camera.main finds the local player's camera.
            Round.localPlayerController.gameplayCamera.tag = "MainCamera";
            // Players are synced before activation, so the controlled flags and ClientPlayerList
            // are already correct when the round starts.
            SyncPlayers();
            go.SetActive(true);
        }

        /// <summary>
        /// Makes an Item whose spawn prefab is an inactive GameObject carrying a T component and a
        /// MeshRenderer with a named material, plus a renderer link for walkie-talkies and a bulb
        /// light for flashlights.
        /// </summary>
        private static Item Prefab<T>(string name) where T : GrabbableObject
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            item.spawnPrefab = new GameObject(name);
            // Inactive, so the template's own component runs no Unity callbacks.
            item.spawnPrefab.SetActive(false);
            T g = item.spawnPrefab.AddComponent<T>();
            // Links both ways: Item.spawnPrefab points to the object, and the component's
            // itemProperties points back to the Item.
            g.itemProperties = item;
            var mr = item.spawnPrefab.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material((Shader)null) { name = name + "Mat" };
            if (g is WalkieTalkie w) w.mainObjectRenderer = mr;
            if (g is FlashlightItem f)
            {
                f.flashlightBulb = new GameObject("Bulb").AddComponent<Light>();
                f.flashlightBulb.transform.SetParent(item.spawnPrefab.transform);
            }
            return item;
        }

        /// <summary>
        /// A mono sine at 44.1 kHz with amplitude 0.3. n = 44100 × seconds samples, so 6 seconds
        /// gives 264600 samples.
        /// </summary>
        internal static AudioClip Tone(string name, float hz, float seconds)
        {
            int n = (int)(44100 * seconds);
            var data = new float[n];
            for (int i = 0; i < n; i++) data[i] = 0.3f * Mathf.Sin(2f * Mathf.PI * hz * i / 44100f);
            AudioClip c = AudioClip.Create(name, n, 1, 44100, false);
            c.SetData(data, 0);
            return c;
        }

        /// <summary>
        /// Builds slot i with child transforms at fixed heights and the parts the game and the
        /// phone read: a camera rendering into a 160x90 texture, animator layers, a 3D voice source
        /// with filters, a helmet light and models.
        /// </summary>
        private static PlayerControllerB Player(int i, QuickMenuManager quick)
        {
            var go = new GameObject("Player" + i);
            // Players stand 3 units apart on x, so slot 2 is at x = 6.
            go.transform.position = new Vector3(i * 3f, 0f, 0f);
            PlayerControllerB p = go.AddComponent<PlayerControllerB>();
            p.playerClientId = (ulong)i;
            // Names are 1-based: slot 0 is "Player 1", which is the numbering the "move" command
            // takes.
            p.playerUsername = "Player " + (i + 1);
            p.quickMenuManager = quick;
            p.playerGlobalHead = Child(go, "Head", 1.7f).transform;
            p.playerEye = Child(go, "Eye", 1.65f).transform;
            p.serverItemHolder = Child(go, "ItemHolder", 1.3f).transform;
            p.gameplayCamera = Child(go, "Camera", 1.65f).AddComponent<Camera>();
            p.gameplayCamera.targetTexture = new RenderTexture(160, 90, 24);
            // Created now, so the first render has a target to draw into.
            p.gameplayCamera.targetTexture.Create();
            p.playerBodyAnimator = go.AddComponent<Animator>();
            p.playerBodyAnimator.runtimeAnimatorController = new RuntimeAnimatorController();
            // Layer names in index order; Avatar reports the weight of layer 1.
            p.playerBodyAnimator.Layers.AddRange(new[] { "HoldingItemsRightHand", "HoldingItemsBothHands" });
            // Registered as hashes of "layer.state" names, the form Animator.StringToHash is
            // given.
            foreach (string s in new[] { "HoldingItemsRightHand.SpeakIntoWalkieTalkie", "HoldingItemsRightHand.New State 0" })
                p.playerBodyAnimator.States.Add(Animator.StringToHash(s));
            p.currentVoiceChatAudioSource = Child(go, "Voice", 1.6f).AddComponent<AudioSource>();
            // A spatialBlend of 1 is fully 3D. The "voice" command shows this value for each other
            // player.
            p.currentVoiceChatAudioSource.spatialBlend = 1f;
            p.currentVoiceChatIngameSettings = p.currentVoiceChatAudioSource.gameObject.AddComponent<OccludeAudio>();
            p.currentVoiceChatAudioSource.gameObject.AddComponent<AudioLowPassFilter>();
            // The high-pass filter is present but off.
            p.currentVoiceChatAudioSource.gameObject.AddComponent<AudioHighPassFilter>().enabled = false;
            p.voicePlayerState = new Dissonance.VoicePlayerState();
            p.helmetLight = Child(go, "HelmetLight", 1.7f).AddComponent<Light>();
            p.allHelmetLights = new[] { p.helmetLight };
            p.thisPlayerModel = Child(go, "Body", 0f).AddComponent<SkinnedMeshRenderer>();
            p.thisPlayerModelArms = Child(go, "Arms", 1.2f).AddComponent<SkinnedMeshRenderer>();
            return p;
        }

        /// <summary>
        /// Makes a bare child object at local height y straight above the parent.
        /// </summary>
        private static GameObject Child(GameObject parent, string name, float y)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            go.transform.localPosition = new Vector3(0f, y, 0f);
            return go;
        }

        /// <summary>Slot i belongs to client i: connected clients are controlled players, as the game's join sync makes them.</summary>
        private void SyncPlayers()
        {
            for (int i = 0; i < Slots; i++)
            {
                PlayerControllerB p = Round.allPlayerScripts[i];
                // A slot counts as connected only while the network is listening, so after
                // Net.Shutdown every slot reads as off.
                bool on = Net.IsListening && Net.ConnectedClients.ContainsKey((ulong)i);
                // Skips slots already in step: the controlled flag matches and, for a connected
                // slot, ClientPlayerList has its entry. A dead player on a connected slot fails
                // the first test, so it is rewritten every frame and stays uncontrolled.
                if (on == p.isPlayerControlled && (!on || Round.ClientPlayerList.ContainsKey((ulong)i))) continue;
                // A player stays uncontrolled while isPlayerDead is true.
                p.isPlayerControlled = on && !p.isPlayerDead;
                p.actualClientId = (ulong)i;
                if (on) Round.ClientPlayerList[(ulong)i] = i; else Round.ClientPlayerList.Remove((ulong)i);
            }
        }

        /// <summary>Runs frames; as the game does, each one renders the local player's view into the gameplay camera's target texture.</summary>
        public void Frame(int n = 1)
        {
            // Each frame does three things in order: sync slots from the network, advance the
            // engine one frame, then render the local view.
            for (int i = 0; i < n; i++) { SyncPlayers(); StubEngine.Frame(); Local.gameplayCamera.Render(); }
        }

        // ===== commands =====

        /// <summary>Carries out one typed command and returns what it shows.</summary>
        public string Run(string line)
        {
            // Splits at the first space into the command word and the rest, so "type hello world"
            // keeps "hello world" as one argument.
            string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // A blank line returns an empty string, which Program does not print.
            if (parts.Length == 0) return "";
            string arg = parts.Length > 1 ? parts[1] : "";
            switch (parts[0].ToLowerInvariant())
            {
                // Parse errors throw out of Run; Program catches them and prints them.
                case "frames": Frame(arg == "" ? 1 : int.Parse(arg)); return "";
                // Converts seconds to frames at 60 per second. "wait 0.5" runs 30 frames, and
                // because the product is truncated, "wait 0.01" runs none.
                case "wait": Frame((int)(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture) * 60)); return "";
                case "key":
                    // Each key is pressed and then given two frames, so "key up up enter" reaches
                    // the game as separate presses. Key names match the Key enum without regard to
                    // case.
                    foreach (string k in arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)) { Keyboard.current.Press(Enum.Parse<Key>(k, true)); Frame(2); }
                    return "";
                // The key stays down across frames until "release".
                case "hold": Keyboard.current.Hold(Enum.Parse<Key>(arg, true), true); Frame(); return "";
                case "release": Keyboard.current.Hold(Enum.Parse<Key>(arg, true), false); Frame(); return "";
                case "mouse": Mouse.current.leftButton.Tap(); Frame(2); return "";
                // The scroll goes to wherever the cursor was last moved, which Click leaves on the
                // clicked element.
                case "wheel": Mouse.current.Scroll(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); Frame(); return "";
                case "type": Keyboard.current.Type(arg); Frame(); return "";
                case "click": return Click(arg);
                case "screen": return Screen();
                // The terminal's reply is taken before the two frames run.
                case "terminal": { string r = Terminal.Submit(arg); Frame(2); return r; }
                // Sets the credits directly, without running a frame.
                case "credits": Terminal.groupCredits = int.Parse(arg); return "credits: " + Terminal.groupCredits;
                case "sounds": return Sounds();
                // A slot shows "in game" while controlled, otherwise "dead" if marked dead,
                // otherwise "empty".
                case "players": return string.Join("\n", Round.allPlayerScripts.Select(p => $"{p.playerUsername}: {(p.isPlayerControlled ? "in game" : p.isPlayerDead ? "dead" : "empty")}{(p == Local ? " (you)" : "")}"));
                case "die":
                    {   // The game tells every client of a death; the other processes hear it as "example.die".
                        Local.isPlayerDead = true; Local.isPlayerControlled = false;
                        // Four bytes hold the single int slot.
                        var w = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
                        w.WriteValueSafe((int)Net.LocalClientId);
                        Net.CustomMessagingManager.SendNamedMessageToAll("example.die", w);
                    }
                    Frame(); return "you died";
                case "time":
                    TimeOfDay.Instance.currentDayTimeStarted = Round.inShipPhase = arg != "orbit";
                    Round.inShipPhase = arg == "orbit";
                    // A number such as "time 0.5" also sets normalizedTimeOfDay. "orbit" does not
                    // parse, so the time is left as it was.
                    if (float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float t)) TimeOfDay.Instance.normalizedTimeOfDay = t;
                    Frame(); return Round.inShipPhase ? "in orbit" : "landed, time " + TimeOfDay.Instance.normalizedTimeOfDay;
                case "move":
                    {   // Places a player in this process's world, as the game moves players: "move 2 40" puts Player 2 at x = 40.
                        string[] a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // Only x is set; y and z become 0.
                        PlayerControllerB p = Round.allPlayerScripts[int.Parse(a[0]) - 1];
                        p.transform.position = new Vector3(float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture), 0f, 0f);
                        Frame(); return $"{p.playerUsername} at x = {p.transform.position.x}";
                    }
                // Any argument other than "out", including none, puts the local player inside the
                // ship.
                case "ship": Local.isInHangarShipRoom = arg != "out"; Frame(); return Local.isInHangarShipRoom ? "inside the ship" : "outside the ship";
                // Lists every player except the local one, with their voice source's spatial blend
                // and pan, their voice volume, and whether the occluder's low-pass is overridden.
                case "voice": return string.Join("\n", Round.allPlayerScripts.Where(p => p != Local).Select(p => $"{p.playerUsername}: 3D {p.currentVoiceChatAudioSource.spatialBlend:0.#}, volume {p.voicePlayerState.Volume:0.##}, pan {p.currentVoiceChatAudioSource.panStereo:0.##}, phone filter {(p.currentVoiceChatIngameSettings.overridingLowPass ? "on" : "off")}"));
                // Destroying the round object leads to its OnDestroy, where the plug-in's postfix
                // shuts the phone session. A frame runs before the network is shut down.
                case "leave": UnityEngine.Object.Destroy(Round.gameObject); Frame(); Net.Shutdown(); return "left the round";
                case "avatars": return string.Join("\n", Round.allPlayerScripts.Select(Avatar));
                case "config":
                {
                    // Sets a plug-in setting as an in-game config menu would: "config Battery life = 1" (key prefix).
                    string[] kv = arg.Split('=', 2);
                    // First throws if no setting key starts with the given text. If several do,
                    // the first in Config.Keys order wins.
                    var def = Plugin.Config.Keys.First(k => k.Key.StartsWith(kv[0].Trim(), StringComparison.OrdinalIgnoreCase));
                    // Without "=", the setting is only read back.
                    if (kv.Length > 1) Plugin.Config[def].SetSerializedValue(kv[1].Trim());
                    Frame(); return def.Key + " = " + Plugin.Config[def].GetSerializedValue();
                }
                // Any unknown word, "help" included, prints this list.
                default: return "commands: frames N, wait S, key K.., hold K, release K, mouse, wheel N, type TEXT, click LABEL [#N], screen, terminal LINE, credits N, sounds, players, voice, avatars, die, time orbit|T, ship in|out, move P X, leave, config KEY [= VALUE], quit";
            }
        }

        /// <summary>Clicks the visible button or clickable object whose label or name holds the text.</summary>
        private string Click(string label)
        {
            string[] at = label.Split(" #"); // "LABEL #N" picks the Nth match
            // #N is 1-based, so "#2" skips one match.
            int skip = at.Length > 1 ? int.Parse(at[1]) - 1 : 0;
            label = at[0];
            // Three passes in priority order: exact label, exact object name, then a label
            // containing the text. Since Label appends the name in brackets, a bare button text
            // rarely matches the first pass. A pass with fewer than N matches falls through to the
            // next.
            GameObject hit = Clickables().Where(c => Label(c).Equals(label, StringComparison.OrdinalIgnoreCase)).Skip(skip).FirstOrDefault()
                ?? Clickables().Where(c => c.name.Equals(label, StringComparison.OrdinalIgnoreCase)).Skip(skip).FirstOrDefault()
                ?? Clickables().Where(c => Label(c).IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0).Skip(skip).FirstOrDefault();
            if (hit == null) return "nothing to click: " + label;
            // Only UI elements with a RectTransform move the cursor; other objects are clicked
            // without moving it.
            if (hit.transform is RectTransform rt) Mouse.current.MoveTo(CanvasRect(rt).center + new Vector2(960f, 540f)); // the cursor stays there for the wheel
            // The object itself is handed to EventSystem.Click; no raycast at the cursor is made.
            EventSystem.Click(hit);
            Frame(2);
            return "clicked " + Label(hit);
        }

        /// <summary>
        /// Visible objects with a click or pointer-down handler. Selectables with interactable
        /// false are dropped, and objects without a Selectable are kept.
        /// </summary>
        private static IEnumerable<GameObject> Clickables() =>
            Visible().Where(g => g.GetComponents<MonoBehaviour>().Any(b => b is IPointerClickHandler || b is IPointerDownHandler) && !(g.GetComponent<Selectable>() is Selectable s && !s.interactable));

        /// <summary>
        /// Joins the active, non-empty Text components in the object and its children, with
        /// newlines turned into spaces, then adds the object's name in brackets. A "Call" object
        /// showing "Dial" gives "Dial (Call)"; with no text, the result is just the name.
        /// </summary>
        private static string Label(GameObject g)
        {
            string text = string.Join(" ", g.GetComponentsInChildren<Text>().Where(t => t.isActiveAndEnabled && t.text != "").Select(t => t.text.Replace("\n", " ")));
            return text != "" ? text + " (" + g.name + ")" : g.name;
        }

        /// <summary>Every active object under the canvases, in hierarchy order.</summary>
        private static IEnumerable<GameObject> Visible()
        {
            // Only root canvases are walked. A canvas nested under another is reached through the
            // outer one's Walk, so it is not listed twice.
            foreach (Canvas c in StubEngine.All<Canvas>().Where(c => c.isActiveAndEnabled && (c.transform.parent == null || c.transform.parent.GetComponentInParent<Canvas>() == null)))
                foreach (GameObject g in Walk(c.transform)) yield return g;
        }

        /// <summary>Skips faded-out groups and rows scrolled out of a masked view.</summary>
        private static IEnumerable<GameObject> Walk(Transform t, Rect? clip = null)
        {
            // An inactive object, or a CanvasGroup with alpha at or below 0, hides its whole
            // subtree.
            if (!t.gameObject.activeInHierarchy || (t.GetComponent<CanvasGroup>() is CanvasGroup cg && cg.alpha <= 0f)) yield break;
            // Transforms without a rect get an empty rect at the origin, which is then tested
            // against the clip like any other.
            Rect r = t is RectTransform rt ? CanvasRect(rt) : default;
            // An object wholly outside the clip, edges touching included, is skipped together with
            // its children.
            if (clip is Rect m && (r.xMax <= m.xMin || r.xMin >= m.xMax || r.yMax <= m.yMin || r.yMin >= m.yMax)) yield break;
            // A RectMask2D's own rect becomes the clip for its descendants, replacing any outer
            // clip.
            if (t.GetComponent<RectMask2D>() != null) clip = r;
            yield return t.gameObject;
            // Depth-first with the parent before its children, which is hierarchy order.
            foreach (Transform c in t) foreach (GameObject g in Walk(c, clip)) yield return g;
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[0] and c[2]
        /// span the rect.
        /// </summary>
        private static Rect CanvasRect(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
        }

        /// <summary>The visible texts of the phone, the HUD cards and toasts; buttons in brackets.</summary>
        private string Screen()
        {
            var sb = new StringBuilder();
            foreach (GameObject g in Visible())
            {
                // A button becomes one bracketed line with its full label. Texts whose parent has
                // a Button are skipped in the next test, so a button's caption is not printed
                // twice.
                bool button = g.GetComponents<MonoBehaviour>().Any(b => b is IPointerClickHandler);
                Text own = g.GetComponent<Text>();
                if (button) sb.AppendLine("[" + Label(g) + "]");
                else if (own != null && own.isActiveAndEnabled && own.text != "" && !(g.transform.parent != null && g.transform.parent.GetComponent<Button>() != null))
                    sb.AppendLine(own.text.Replace("\n", " / "));
                else if (g.GetComponent<RawImage>() is RawImage ri && ri.isActiveAndEnabled && ri.texture != null) sb.AppendLine($"<{g.name} {ri.texture.width}x{ri.texture.height}>");
            }
            return sb.Length == 0 ? "(nothing on screen)" : sb.ToString().TrimEnd();
        }

        /// <summary>What the others see of a player's phone: sounds on it, its light, the hand model's screen, the hand pose.</summary>
        private static string Avatar(PlayerControllerB p)
        {
            // Avatar parts are found by object name. Without the avatar object nothing else is
            // reported.
            Transform a = p.transform.Find("CompanyPhoneAvatar");
            if (a == null) return p.playerUsername + ": no phone";
            string sounds = string.Join(", ", a.GetComponentsInChildren<AudioSource>().Where(s => s.isPlaying && s.clip != null).Select(s => s.name + " " + s.clip.name));
            Light light = p.GetComponentsInChildren<Light>(true).FirstOrDefault(l => l.transform.parent != null && l.transform.parent.name == "CompanyPhoneLight");
            Transform model = p.serverItemHolder.Find("CompanyPhoneModel");
            // Read only while the model in the hand is active; the texture's name, such as
            // ScreenCall, is what gets printed.
            Texture screen = model != null && model.gameObject.activeSelf ? model.Find("Screen").GetComponent<MeshRenderer>().sharedMaterial.mainTexture : null;
            return $"{p.playerUsername}: light {(light != null && light.enabled ? "on" : "off")}, playing {(sounds == "" ? "nothing" : sounds)}, "
                + $"in hand {(screen != null ? "showing " + screen.name : "no")}, pose {p.playerBodyAnimator.GetLayerWeight(1):0.##}";
        }

        private static string Sounds()
        {
            var sb = new StringBuilder();
            // The last 15 recorded one-shots come first, then every source still playing, then the
            // last 5 RoundManager noises. Math.Max keeps Skip at 0 when fewer are recorded.
            foreach (var s in AudioSource.OneShots.Skip(Math.Max(0, AudioSource.OneShots.Count - 15))) sb.AppendLine($"one-shot {s.clip} on {s.source} ({s.volume:0.##})");
            foreach (AudioSource a in StubEngine.All<AudioSource>().Where(a => a.isPlaying && a.clip != null))
                sb.AppendLine($"playing {a.clip.name} on {a.name}{(a.loop ? " (loop)" : "")} at {a.time:0.0}s, volume {a.volume:0.##}, 3D {a.spatialBlend:0.#}");
            foreach (string n in RoundManager.Instance.Noises.Skip(Math.Max(0, RoundManager.Instance.Noises.Count - 5))) sb.AppendLine(n);
            return sb.Length == 0 ? "(silence)" : sb.ToString().TrimEnd();
        }
    }

    /// <summary>Another loaded plug-in whose AudioClip fields hold music, as other mods do.</summary>
    [BepInPlugin("example.music", "Example Music", "1.0.0")]
    public sealed class MusicPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Clips are built when the plug-in object is created: 440 Hz for 32 s and 523 Hz for 31 s.
        /// </summary>
        private AudioClip[] songs = { Host.Tone("Ship shanty", 440f, 32f), Host.Tone("Moon waltz", 523f, 31f) };
    }
}
