/*
 * Registers the phone as a ship upgrade through LethalLib with a localized name, a store info node
 * and the configured price, then answers whether it is bought by finding it in the game's
 * unlockables list. Given a Terminal, AddTerminalWords finds the keyword made for the upgrade's
 * name plus the buy and info verbs, and adds extra nouns that reuse the same results. Register
 * must run first, since Index and AddTerminalWords both depend on the Unlockable it creates.
 */
using HarmonyLib;
using LethalLib.Modules;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CompanyPhone
{
    /// <summary>The item buyable at the ship: defines it, configures the store and links its words in the terminal.</summary>
    internal static class PhoneUpgrade
    {
        /// <summary>Extra terminal nouns for the phone upgrade, usable with the buy and info verbs.</summary>
        internal static readonly string[] TerminalWords = { "phone", "handy" };

        /// <summary>
        /// Null until Register runs; while null, AddTerminalWords does nothing and Index finds no
        /// match.
        /// </summary>
        internal static UnlockableItem Unlockable;

        internal static void Register()
        {
            Unlockable = new UnlockableItem
            {
                unlockableName = Loc.Get("item.name"),
                prefabObject = null,
                unlockableType = 1,
                shopSelectionNode = null,
                alwaysInStock = true,
                IsPlaceable = false,
                canBeStored = false,
                maxNumber = 1,
                spawnPrefab = false,
                alreadyUnlocked = false,
                hasBeenUnlockedByPlayer = false
            };
            TerminalNode infoNode = ScriptableObject.CreateInstance<TerminalNode>();
            infoNode.name = "CompanyPhoneInfoNode";
            infoNode.displayText = Loc.TerminalInfo;
            infoNode.clearPreviousText = true;
            infoNode.maxCharactersToType = 25;
            // The price is read from config once here, so later config changes do not alter the
            // registered price.
            Unlockables.RegisterUnlockable(Unlockable, StoreType.ShipUpgrade, null, null, infoNode, PhoneConfig.Price.Value);
            Plugin.Log.LogInfo($"Ship upgrade '{Unlockable.unlockableName}' registered for {PhoneConfig.Price.Value} credits.");
        }

        #region Query in the ship

        /// <summary>
        /// -1 means unknown; a cached index is reused only while the entry there is still this same
        /// Unlockable object.
        /// </summary>
        private static int cachedIndex = -1;

        internal static int Index
        {
            get
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null || sor.unlockablesList == null) return -1;
                var list = sor.unlockablesList.unlockables;
                if (cachedIndex >= 0 && cachedIndex < list.Count && list[cachedIndex] == Unlockable) return cachedIndex;
                cachedIndex = -1;
                for (int i = 0; i < list.Count; i++)
                {
                    UnlockableItem u = list[i];
                    // Matching by name as well as by reference finds the entry when the list holds
                    // a different object with the same name.
                    if (u == Unlockable || (u != null && Unlockable != null && u.unlockableName == Unlockable.unlockableName))
                    { cachedIndex = i; break; }
                }
                return cachedIndex;
            }
        }

        internal static bool IsBought
        {
            get
            {
                StartOfRound sor = StartOfRound.Instance;
                int i = Index;
                if (sor == null || i < 0) return false;
                UnlockableItem u = sor.unlockablesList.unlockables[i];
                // Either flag counts: unlocked by a player or unlocked from the start.
                return u.hasBeenUnlockedByPlayer || u.alreadyUnlocked;
            }
        }

        internal static bool ServerUnlocked
        {
            // With RequirePurchase off, the phone counts as unlocked even when not bought.
            get { return !PhoneConfig.RequirePurchase.Value || IsBought; }
        }

        #endregion Query in the ship

        #region Terminal

        /// <summary>Adds the extra nouns to the terminal, linked to the same results as the upgrade's own word for buy and info.</summary>
        internal static void AddTerminalWords(Terminal t)
        {
            TerminalNodesList kws = t != null ? t.terminalNodes : null;
            if (kws == null || kws.allKeywords == null || Unlockable == null) return;
            // The game's keyword is the name lower-cased with spaces turned into hyphens, e.g.
            // "Pocket Phone" becomes "pocket-phone".
            string word = Unlockable.unlockableName.ToLowerInvariant().Replace(" ", "-");
            TerminalKeyword word0 = null, buy = null, info = null;
            foreach (TerminalKeyword k in kws.allKeywords)
            {
                if (k == null) continue;
                if (k.word == word) word0 = k;
                else if (k.word == "buy") buy = k;
                else if (k.word == "info") info = k;
            }
            TerminalNode result = ResultFor(buy, word0);
            // Without the buy result there is nothing to link new nouns to, so nothing is changed.
            if (result == null)
            {
                Plugin.Log.LogWarning($"Terminal word '{word}' for the phone upgrade not found, no extra words added.");
                return;
            }
            TerminalNode infoResult = ResultFor(info, word0);
            var list = new List<TerminalKeyword>(kws.allKeywords);
            var added = new List<string>();
            foreach (string w in TerminalWords)
            {
                // Words equal to the main word or already present are skipped, so a repeat call
                // adds no duplicates.
                if (w == word || list.Exists(k => k != null && k.word == w)) continue;
                TerminalKeyword kw = ScriptableObject.CreateInstance<TerminalKeyword>();
                kw.name = "CompanyPhone_" + w;
                kw.word = w;
                kw.isVerb = false;
                kw.defaultVerb = word0.defaultVerb;
                list.Add(kw);
                buy.compatibleNouns = Append(buy.compatibleNouns, new CompatibleNoun(kw, result));
                // The info link is optional: if info has no entry for the upgrade's word, only buy
                // is linked.
                if (infoResult != null) info.compatibleNouns = Append(info.compatibleNouns, new CompatibleNoun(kw, infoResult));
                added.Add(w);
            }
            if (added.Count == 0) return;
            // The keyword array is replaced only when at least one word was added.
            kws.allKeywords = list.ToArray();
            Plugin.Log.LogInfo($"Terminal words for the phone upgrade: {word}, {string.Join(", ", added)}.");
        }

        private static TerminalNode ResultFor(TerminalKeyword verb, TerminalKeyword noun)
        {
            if (verb == null || noun == null || verb.compatibleNouns == null) return null;
            foreach (CompatibleNoun cn in verb.compatibleNouns)
            {
                // Nouns are compared by reference, so only the exact keyword object found above
                // matches.
                if (cn != null && cn.noun == noun && cn.result != null) return cn.result;
            }
            return null;
        }

        private static CompatibleNoun[] Append(CompatibleNoun[] list, CompatibleNoun item)
        {
            // A null list is treated as empty, so the result always has one more entry than the
            // input.
            var res = new CompatibleNoun[(list != null ? list.Length : 0) + 1];
            list?.CopyTo(res, 0);
            res[res.Length - 1] = item;
            return res;
        }

        #endregion Terminal
    }
}
