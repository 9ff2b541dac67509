/*
 * Gathers every music clip the phone can play into one ordered, de-duplicated list, and resolves
 * network track names back to clips. Refresh is throttled to one pass every four seconds and runs
 * in a fixed order: Purge drops destroyed clips, three scanners feed clips through AddOne, and
 * Commit re-sorts the list once if anything changed. The list, its name index, the set of seen
 * clips and the cached plugin fields are all static and shared by every caller. Lookups go through
 * Find, then FindOrScan, then ClipByName, each falling back to a more expensive search only when
 * the cheaper one misses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace CompanyPhone
{
    /// <summary>
    /// Every music track the phone knows about, whatever its source.
    ///
    /// Clips come from the boombox, the cruiser radio and every other BepInEx plugin's audio
    /// fields. Tracks are keyed by clip name, which is what goes over the wire, so a client plays
    /// whatever the sender named even when the two have different mods installed.
    /// </summary>
    internal static class MusicLibrary
    {
        /// <summary>
        /// Commit sorts by the byte value, so the declaration order here is the order the groups
        /// appear in the list.
        /// </summary>
        internal enum Kind : byte
        {
            Boombox,
            Cruiser,
            Mod
        }

        internal sealed class Track
        {
            /// <summary>
            /// The clip name, unique across the library because AddOne skips any name already in
            /// byKey.
            /// </summary>
            internal string Key;
            internal string Title;
            internal Kind Kind;
            internal string ModName;
            internal AudioClip Clip;
        }

        // A mod clip shorter than this is a notification sound, not music, so it stays out.
        private const float MinModSeconds = 30f;

        private static readonly List<Track> tracks = new List<Track>();
        private static readonly Dictionary<string, Track> byKey = new Dictionary<string, Track>(StringComparer.Ordinal);
        /// <summary>
        /// Every clip already examined, including clips turned away because their name was taken,
        /// so each scan skips them cheaply.
        /// </summary>
        private static readonly HashSet<AudioClip> known = new HashSet<AudioClip>();

        // What asking BepInEx for its plugins turned up. It does not change while the game runs, but
        // it still costs reflection, so it is walked once.
        private static List<(FieldInfo field, object owner, string mod)> pluginFields;

        private static Terminal terminal;
        private static float nextScan;
        /// <summary>
        /// Set whenever the list gains or loses a track, so Commit sorts only after a real change.
        /// </summary>
        private static bool dirtyOrder;

        /// <summary>
        /// Goes up by one on each Commit that reorders, so a reader can compare it with a
        /// remembered value to spot a changed list.
        /// </summary>
        internal static int Version { get; private set; }
        internal static List<Track> Tracks => tracks;

        /// <summary>
        /// Clips are asked for by name so many times a frame. Cached here, negatives included, so a
        /// track that really is missing does not cost a full scan of every loaded clip each time.
        /// </summary>
        private static readonly Dictionary<string, (AudioClip clip, float retryAt)> namedClips = new Dictionary<string, (AudioClip, float)>();

        internal static void Refresh(bool force = false)
        {
            // Real time is used, so the four-second throttle keeps running even when game time is
            // scaled or paused.
            float now = Time.realtimeSinceStartup;
            if (!force && now < nextScan) return;
            // The next scan time is moved forward before the work, so a scan that throws also
            // waits four seconds before the next try.
            nextScan = now + 4f;
            try
            {
                // Purge runs first so destroyed clips leave the seen set and a reloaded clip with
                // the same name can be added again in this same pass.
                Purge();
                ScanBoomboxes();
                ScanVehicles();
                ScanPlugins();
                Commit();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Music scan failed: " + e.Message);
            }
        }

        /// <summary>
        /// A boombox a player picks up comes with new clips. Noting them right away rather than at
        /// the next rescan means the track list already has them in it.
        /// </summary>
        internal static void Note(BoomboxItem box)
        {
            if (box == null) return;
            try
            {
                // Unlike Refresh, this skips Purge and the throttle. Errors are swallowed so
                // picking up an item never fails because of the library.
                Add(box.musicAudios, Kind.Boombox, null);
                Commit();
            }
            catch { }
        }

        internal static void Note(VehicleController car)
        {
            if (car == null) return;
            try
            {
                Add(car.radioClips, Kind.Cruiser, null);
                Commit();
            }
            catch { }
        }

        private static void ScanBoomboxes()
        {
            // The ship's inventory list holds the unspawned prefabs, so a boombox that has never
            // been carried still counts.
            StartOfRound round = StartOfRound.Instance;
            // Each level of the chain can be missing between scenes, so all are checked before
            // walking the list.
            if (round != null && round.allItemsList != null && round.allItemsList.itemsList != null)
            {
                foreach (Item item in round.allItemsList.itemsList)
                {
                    if (item == null || item.spawnPrefab == null) continue;
                    BoomboxItem box = item.spawnPrefab.GetComponent<BoomboxItem>();
                    if (box != null) Add(box.musicAudios, Kind.Boombox, null);
                }
            }

            // Spawned boomboxes are scanned too, for any that are not in the ship's item list.
            // Clips already seen are skipped by AddOne.
            foreach (BoomboxItem box in UnityEngine.Object.FindObjectsOfType<BoomboxItem>())
            {
                if (box != null) Add(box.musicAudios, Kind.Boombox, null);
            }
        }

        private static void ScanVehicles()
        {
            // The terminal is looked up only until one is found, then reused. A destroyed terminal
            // compares equal to null under Unity, so it is looked up again.
            if (terminal == null) terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal != null && terminal.buyableVehicles != null)
            {
                foreach (BuyableVehicle bv in terminal.buyableVehicles)
                {
                    if (bv == null) continue;
                    AddVehicle(bv.vehiclePrefab);
                    AddVehicle(bv.secondaryPrefab);
                }
            }
            foreach (VehicleController car in UnityEngine.Object.FindObjectsOfType<VehicleController>())
            {
                if (car != null) Add(car.radioClips, Kind.Cruiser, null);
            }
        }

        private static void AddVehicle(GameObject prefab)
        {
            if (prefab == null) return;
            // The true argument includes inactive children, so a vehicle prefab whose controller
            // sits on a disabled child is still found.
            VehicleController car = prefab.GetComponentInChildren<VehicleController>(true);
            if (car != null) Add(car.radioClips, Kind.Cruiser, null);
        }

        /// <summary>
        /// Walks every other mod's plugin instance for audio fields, any name, any access level.
        /// The field type is the only thing that reliably says it holds audio.
        /// </summary>
        private static void ScanPlugins()
        {
            // The field list is built only on the first call. Later calls only read the current
            // values, so clips a mod loads after startup are still picked up.
            if (pluginFields == null)
            {
                pluginFields = new List<(FieldInfo, object, string)>();
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    BaseUnityPlugin instance = info?.Instance;
                    // This add-on's own plugin is skipped so its own sounds never enter the music
                    // list.
                    if (instance == null || instance is Plugin) continue;

                    string modName = !string.IsNullOrEmpty(info.Metadata?.Name) ? info.Metadata.Name : instance.GetType().Name;
                    FieldInfo[] fields;
                    try
                    {
                        // DeclaredOnly keeps to fields the plugin class declares itself and leaves
                        // out those inherited from BaseUnityPlugin.
                        fields = instance.GetType().GetFields(
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                    }
                    catch { continue; }

                    foreach (FieldInfo field in fields)
                    {
                        Type type = field.FieldType;
                        // Accepts a single clip, any array or collection of clips, and any generic
                        // dictionary that has AudioClip among its type arguments.
                        bool audio = type == typeof(AudioClip)
                                     || typeof(IEnumerable<AudioClip>).IsAssignableFrom(type)
                                     || (typeof(IDictionary).IsAssignableFrom(type) && type.IsGenericType
                                         && type.GetGenericArguments().Contains(typeof(AudioClip)));
                        // A static field is stored with a null owner, since reflection ignores the
                        // instance when reading a static.
                        if (audio) pluginFields.Add((field, field.IsStatic ? null : instance, modName));
                    }
                }
                Plugin.Debug($"Music scan: {pluginFields.Count} audio fields in other mods.");
            }

            foreach ((FieldInfo field, object owner, string mod) f in pluginFields)
            {
                object value;
                // A getter that throws for one field only skips that field.
                try { value = f.field.GetValue(f.owner); }
                catch { continue; }
                // Single clips go through the same length filter as collections, since AddOne
                // applies it to every mod clip.
                if (value is AudioClip clip)
                {
                    AddOne(clip, Kind.Mod, f.mod);
                    continue;
                }
                if (value is IEnumerable<AudioClip> many)
                {
                    Add(many, Kind.Mod, f.mod);
                    continue;
                }
                // Mappings such as a song resource name to its clip also count.
                if (value is IDictionary map)
                {
                    // Only the values are read. A dictionary whose clips are its keys adds
                    // nothing.
                    foreach (object item in map.Values)
                        if (item is AudioClip valueClip) AddOne(valueClip, Kind.Mod, f.mod);
                }
            }
        }

        private static void Add(IEnumerable<AudioClip> clips, Kind kind, string mod)
        {
            if (clips == null) return;
            foreach (AudioClip clip in clips) AddOne(clip, kind, mod);
        }

        private static void AddOne(AudioClip c, Kind kind, string mod)
        {
            // A short mod clip is turned away before it enters the seen set, so it is checked
            // again on every scan.
            if (c == null || known.Contains(c)) return;
            if (kind == Kind.Mod && c.length < MinModSeconds) return;
            known.Add(c);

            string key = c.name;
            // The first clip to claim a name wins. A later clip with the same name stays in the
            // seen set but never becomes a track, so a clip name always maps to exactly one track.
            if (string.IsNullOrEmpty(key) || key.Length > 200 || byKey.ContainsKey(key)) return;

            string title = Pretty(key);
            // A clip named "RadioSong1" prettifies to "Radio Song 1" and is listed as "Song 1".
            // The length check leaves a title with nothing after the prefix untouched.
            if (kind == Kind.Cruiser && title.Length > 6 && title.StartsWith("Radio ", StringComparison.OrdinalIgnoreCase))
                title = title.Substring(6);

            Track t = new Track { Key = key, Title = title, Kind = kind, ModName = mod, Clip = c };
            tracks.Add(t);
            byKey[key] = t;
            dirtyOrder = true;
        }

        /// <summary>
        /// Unity clips get destroyed when their scene unloads. Dropping the dead ones keeps a long
        /// session from playing a clip that is gone.
        /// </summary>
        private static void Purge()
        {
            // Unity reports a destroyed clip as null. byKey is rebuilt from the survivors rather
            // than pruned, so no key can still point at a removed track.
            if (tracks.RemoveAll(t => t.Clip == null) > 0)
            {
                byKey.Clear();
                foreach (Track t in tracks) byKey[t.Key] = t;
                dirtyOrder = true;
            }
            // Dead clips are dropped from the seen set even when no track held them, for example a
            // rejected duplicate.
            known.RemoveWhere(c => c == null);
        }

        private static void Commit()
        {
            if (!dirtyOrder) return;
            dirtyOrder = false;
            // Boombox first, then the radio, then the mods grouped by mod name. A reorder bumps
            // the version so a menu that is open redraws.
            List<Track> ordered = tracks
                .OrderBy(t => (byte)t.Kind)
                .ThenBy(t => t.Kind == Kind.Mod ? t.ModName : "", StringComparer.OrdinalIgnoreCase)
                .ToList();
            tracks.Clear();
            tracks.AddRange(ordered);
            Version++;
        }

        internal static Track Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // A track whose clip was destroyed since the last purge is reported as missing rather
            // than returned.
            return byKey.TryGetValue(key, out Track t) && t.Clip != null ? t : null;
        }

        internal static Track FindOrScan(string key)
        {
            Track t = Find(key);
            if (t != null || string.IsNullOrEmpty(key)) return t;
            // A miss triggers at most one scan every four seconds, because the refresh is not
            // forced.
            Refresh(false);
            return Find(key);
        }

        /// <summary>
        /// Resolves a clip by name. Boombox, Cruiser or any mod clip in the library, otherwise the
        /// same name is looked for among every clip the engine currently knows.
        /// </summary>
        internal static AudioClip ClipByName(string key)
        {
            Track t = FindOrScan(key);
            if (t != null) return t.Clip;
            if (string.IsNullOrEmpty(key)) return null;

            float now = Time.realtimeSinceStartup;
            // A clip found earlier is reused while it is alive. A miss is served from the cache
            // until its retry time passes.
            if (namedClips.TryGetValue(key, out var cached) && (cached.clip != null || now < cached.retryAt)) return cached.clip;

            AudioClip found = null;
            // This searches every loaded clip, including ones the library rejected, such as short
            // mod clips or duplicate names.
            foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (c != null && c.name == key) { found = c; break; }
            }
            // The warning is logged only the first time a name misses, because the cache entry is
            // written straight after.
            if (found == null && !namedClips.ContainsKey(key))
                Plugin.Log.LogWarning($"Game music '{key}' not found, the game stays silent.");
            // Misses are re-looked-up slowly so a clip that arrives later, from a scene that loads
            // after this sound, is still found.
            namedClips[key] = (found, now + MinModSeconds);
            return found;
        }

        /// <summary>
        /// A linear search, because byKey holds no positions and Commit can reorder the list at any
        /// refresh.
        /// </summary>
        internal static int IndexOf(string key)
        {
            if (string.IsNullOrEmpty(key)) return -1;
            for (int i = 0; i < tracks.Count; i++)
                if (tracks[i].Key == key) return i;
            return -1;
        }

        internal static string Step(string key, int dir)
        {
            if (tracks.Count == 0) return null;
            int i = IndexOf(key);
            // An unknown or null key starts from an end: the first track going forward, the last
            // going back.
            if (i < 0) return tracks[dir < 0 ? tracks.Count - 1 : 0].Key;
            // Adding Count keeps the value from going negative for a step of minus one. With five
            // tracks, index 0 and dir -1 give (0 - 1 + 5) % 5 = 4, the last track.
            return tracks[(i + dir + tracks.Count) % tracks.Count].Key;
        }

        internal static string SourceText(Track t)
        {
            if (t == null) return "";
            switch (t.Kind)
            {
                case Kind.Boombox: return Loc.Get("music.src.boombox");
                case Kind.Cruiser: return Loc.Get("music.src.cruiser");
                // A mod track shows its mod's name, and the generic mod label only when that name
                // is empty.
                default: return !string.IsNullOrEmpty(t.ModName) ? t.ModName : Loc.Get("music.src.mod");
            }
        }

        /// <summary>
        /// Turns an asset name into something a person would read:
        /// "HappyMelodyForHappyCompany" becomes "Happy Melody For Happy Company".
        /// </summary>
        internal static string Pretty(string name)
        {
            if (string.IsNullOrEmpty(name)) return "?";
            string s = name.Trim();
            foreach (string ext in new[] { ".mp3", ".ogg", ".wav", ".m4a", ".flac", ".aiff", ".aif", ".opus" })
                if (s.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) { s = s[..^ext.Length]; break; }
            s = s.Replace('_', ' ').Trim();

            // "lowerUpper" and "wordNumber" each take a space. Already spaced words are left alone,
            // so names such as "Pennywise Vanilla VIP Club Mix" stay as written by the artist.
            bool noSpaces = s.IndexOf(' ') < 0;
            if (noSpaces) s = SplitWord(s, true);
            else
            {
                string[] words = s.Split(' ');
                for (int i = 0; i < words.Length; i++)
                    if (Transitions(words[i]) >= 2) words[i] = SplitWord(words[i], false);
                s = string.Join(" ", words);
            }
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            // If cleaning left nothing, the raw name is shown rather than an empty title.
            return s.Length > 0 ? s : name;
        }

        private static int Transitions(string word)
        {
            int n = 0;
            for (int i = 1; i < word.Length; i++)
                if (char.IsUpper(word[i]) && char.IsLower(word[i - 1])) n++;
            return n;
        }

        private static string SplitWord(string s, bool digits)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Acronyms stay joined because an upper case letter after another upper case
                // letter is not a boundary. With digits on, "Track01Remix" becomes "Track 01
                // Remix".
                bool boundary = i > 0 && (
                    (char.IsUpper(c) && char.IsLower(s[i - 1])) ||
                    (digits && char.IsDigit(c) && char.IsLetter(s[i - 1])) ||
                    (digits && char.IsLetter(c) && char.IsDigit(s[i - 1])));
                if (boundary) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
