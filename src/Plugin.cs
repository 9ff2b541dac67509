/*
 * BepInEx entry point that needs LethalLib; Awake binds config, loads localization and assets,
 * builds the synthesized sounds, registers the upgrade, then applies every Harmony patch in the
 * assembly.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;

namespace CompanyPhone
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("evaisa.lethallib")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.belvadex.companyphone";
        public const string Name = "CompanyPhone";
        public const string Version = "1.1.1";

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config and localization are set up before Register, which reads the upgrade's name
            // and price from them.
            PhoneConfig.Bind(Config);
            Loc.Init();
            PhoneAssets.Load();
            PhoneSynth.Build();
            PhoneUpgrade.Register();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{Name} {Version} loaded (phone language: {Loc.LanguageName}).");
        }

        internal static void Debug(string msg)
        {
            // The null check keeps Debug silent if it is called before config is bound.
            if (PhoneConfig.DebugLogging != null && PhoneConfig.DebugLogging.Value) Log.LogInfo("[Debug] " + msg);
        }
    }
}
