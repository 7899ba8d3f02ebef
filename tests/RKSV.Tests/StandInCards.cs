using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RKSV.Light.APDU;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RKSV.Tests
{
    /// <summary>
    /// Starts pcscd and the stand-in cards (stubs/smartcard/start) where they are not running: a
    /// GT 5.3 card in the first virtual reader all along, and the other types in the second one
    /// as a test asks for them. Stops what it started.
    /// </summary>
    public sealed class StandInCards : IDisposable
    {
        public const string Reader = "Virtual PCD 00 00";
        public const string SecondReader = "Virtual PCD 00 01";
        public const string Pin = "123456";

        private readonly bool[] m_started = new bool[2];

        public StandInCards()
        {
            Use(CardOSVersion.GT_OS_5_3);
        }

        public static string RepositoryRoot
        {
            get
            {
                string dir = Path.GetDirectoryName(typeof(StandInCards).Assembly.Location);
                while (!File.Exists(Path.Combine(dir, "stubs", "smartcard", "start")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>
        /// The reader that holds a card of this type.
        /// </summary>
        public string Use(CardOSVersion type)
        {
            int slot = type == CardOSVersion.GT_OS_5_3 ? 0 : 1;
            string reader = slot == 0 ? Reader : SecondReader;
            if (new APDUMaster().GetCardType(reader) != type)
            {
                Run(Path.Combine(RepositoryRoot, "stubs", "smartcard", "start"), type + " " + (35963 + slot));
                m_started[slot] = true;
                WaitFor(reader, type);
            }
            return reader;
        }

        /// <summary>
        /// Takes the card out of the second reader.
        /// </summary>
        public string RemoveSecondCard()
        {
            Stop(1);
            WaitFor(SecondReader, CardOSVersion.Unknown);
            return SecondReader;
        }

        public void Dispose()
        {
            for (int slot = 0; slot < 2; slot++)
            {
                if (m_started[slot])
                    Stop(slot);
            }
        }

        private void Stop(int slot)
        {
            string pidFile = "/tmp/rksv-smartcard-" + (35963 + slot) + "/card.pid";
            if (File.Exists(pidFile))
            {
                Run("kill", File.ReadAllText(pidFile).Trim());
                File.Delete(pidFile);
            }
        }

        private static void WaitFor(string reader, CardOSVersion type)
        {
            for (int i = 0; i < 100 && new APDUMaster().GetCardType(reader) != type; i++)
                Thread.Sleep(200);
            Assert.Equal(type, new APDUMaster().GetCardType(reader));
        }

        private static void Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }
    }

    [CollectionDefinition("cards")]
    public class CardsCollection : ICollectionFixture<StandInCards>
    {
    }
}
