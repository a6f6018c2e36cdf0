/*
 * Checks the respawn and repair rules by staging spawners, players and nearby objects on a test
 * host and asserting whether each spawner object survives. Each test builds a Host from optional
 * config text, stages objects and players, calls Load, advances frames, then checks the result
 * with Host.Exists.
 */
using UnityEngine;
using Xunit;

namespace Server_CreatureRespawn.Tests
{
    // The rules the respawn and repair jobs rest on, one case per branch.
    public class RuleTests
    {
        // Each case holds back the reset of a spawner whose creature died 25 hours ago.
        [Theory]
        [InlineData("player above, 100 m to the side", null)]
        [InlineData("workbench 10 m away", null)]
        [InlineData("boss", null)]
        [InlineData("excluded", "[2 - Creatures]\nExcludedCreatures = Draugr\n")]
        [InlineData("excluded", "[2 - Creatures]\nExcludedCreatures = Spawner_Draugr\n")]
        [InlineData("StartTemple", "[1 - General]\nExcludedLocations = \n")]
        [InlineData("same creature alive 30 m away", null)]
        [InlineData("respawns by itself", null)]
        [InlineData("disabled", "[1 - General]\nEnabled = false\n")]
        public void GateHoldsResetBack(string gate, string config)
        {
            using (Host host = new Host(config))
            {
                // Only the StartTemple case uses a different location name. Every other case uses
                // Crypt3 at CryptPos, with the creature dead for 25 hours.
                ZDO spawner = Host.DeadSpawner(gate == "StartTemple" ? "StartTemple" : "Crypt3", Host.CryptPos, 25);
                if (gate == "player above, 100 m to the side")
                    ZNet.instance.m_peers.Add(new ZNetPeer { m_refPos = new Vector3(Host.CryptPos.x + 100f, 4000f, Host.CryptPos.z) });
                if (gate == "workbench 10 m away")
                    Host.Zdo("piece_workbench", new Vector3(Host.CryptPos.x + 10f, Host.CryptPos.y, Host.CryptPos.z));
                if (gate == "boss")
                    host.Draugr.m_creaturePrefab.GetComponent<Character>().m_boss = true;
                if (gate == "same creature alive 30 m away")
                    Host.Zdo("Draugr", new Vector3(Host.CryptPos.x, Host.CryptPos.y, Host.CryptPos.z + 30f));
                if (gate == "respawns by itself")
                    host.Draugr.m_respawnTimeMinuts = 20f;
                // All staging comes before Load, and nothing is checked until the frames reach
                // FirstPass.
                host.Load();
                host.Frames(Host.FirstPass);

                Assert.True(Host.Exists(spawner));
            }
        }

        [Fact]
        public void LocationCooldownOverridesGlobalAndMalformedItemIsIgnored()
        {
            // Crypt3 gets a 48 hour cooldown, so a death 25 hours ago is not yet due. TrollCave02
            // has no =Hours part, so it is skipped with a warning and the cave is still reset.
            using (Host host = new Host("[2 - Creatures]\nLocationCooldowns = Crypt3=48, TrollCave02\n"))
            {
                ZDO crypt = Host.DeadSpawner("Crypt3", Host.CryptPos, 25);
                ZDO cave = Host.DeadSpawner("TrollCave02", new Vector3(-900f, 40f, 700f), 25);
                host.Load();
                host.Frames(Host.FirstPass);

                Assert.True(Host.Exists(crypt));
                Assert.False(Host.Exists(cave));
                Assert.Contains("Creatures.LocationCooldowns: ignoring \"TrollCave02\", expected Name=Hours.", host.Output);
            }
        }

        // A player stands within trigger range for the first passes, then leaves for the last one.
        [Theory]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void StuckSpawnerIsNotRepairedEarlyOrWhenItCouldNotFire(int passesWithPlayer, bool nightOnly)
        {
            using (Host host = new Host())
            {
                ZDO spawner = Host.Location("Crypt3", Host.CryptPos);
                // When nightOnly is true the creature spawns only at night, so the player's
                // presence could not have fired the spawner.
                host.Draugr.m_spawnAtDay = !nightOnly;
                ZNet.instance.m_peers.Add(new ZNetPeer { m_refPos = Host.CryptPos });
                host.Load();
                // With one pass the frames stop at FirstPass, and with two they run one Interval
                // further. After that the peers are cleared and two more intervals run without a
                // player.
                host.Frames(Host.FirstPass + Host.Interval * (passesWithPlayer - 1));
                ZNet.instance.m_peers.Clear();
                host.Frames(Host.Interval * 2);

                Assert.True(Host.Exists(spawner));
            }
        }
    }
}
