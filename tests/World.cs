// One stand-in world for all tests: the plug-in patches the game once per process, as in the game.
using System;
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class World
    {
        private static Host host;

        /// <summary>The example host, started once in a fresh folder, with the phone bought.</summary>
        internal static Host Host
        {
            get
            {
                if (host != null) return host;
                string dir = Path.Combine(Path.GetTempPath(), "companyphone-tests-" + Guid.NewGuid().ToString("N"));
                host = new Host(dir, 0, 0, 150);
                return host;
            }
        }

        internal static Host Bought()
        {
            Host h = Host;
            if (!CompanyPhone.PhoneUpgrade.IsBought) { h.Terminal.groupCredits = 1000; h.Run("terminal buy phone"); h.Frame(90); }
            return h;
        }
    }
}
