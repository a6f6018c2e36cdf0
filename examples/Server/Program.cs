// Plays the host's part for the plugin: BepInEx's chainloader loads it into a small server world
// laid out in the stand-ins of stubs/, and the engine's frame loop sends it a frame a second.
using System;
using System.IO;
using BepInEx;
using Server_CreatureRespawn;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

GameObject creature = new GameObject("Draugr");
creature.AddComponent<Character>();
GameObject spawner = new GameObject("Spawner_Draugr");
spawner.AddComponent<CreatureSpawner>().m_creaturePrefab = creature;
GameObject workbench = new GameObject("piece_workbench");
workbench.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
workbench.AddComponent<SphereCollider>().radius = 20f;

ZNet.instance = new ZNet { m_isServer = true };
ZDOMan.instance = new ZDOMan();
ZNetScene.instance = new ZNetScene();
foreach (GameObject prefab in new[] { creature, spawner, workbench })
    ZNetScene.instance.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
EnvMan.instance = new EnvMan { m_isDay = true };
ZoneSystem.instance = new ZoneSystem();

// Each location gets one spawner. The crypt's creature was killed a day before this start, so its
// link points at a ZDO that no longer exists and its dead-since value is 25 hours old.
void PlaceLocation(string name, Vector3 position, bool creatureDead)
{
    ZoneSystem.instance.m_locationInstances[new Vector2s((int)position.x / 64, (int)position.z / 64)] = new ZoneSystem.LocationInstance
    {
        m_location = new ZoneSystem.Location { m_prefabName = name, m_exteriorRadius = 20f },
        m_position = position,
        m_placed = true
    };
    ZDO spawnerZdo = ZDOMan.instance.CreateNewZDO(position, spawner.name.GetStableHashCode());
    ZDO creatureZdo = ZDOMan.instance.CreateNewZDO(position, creature.name.GetStableHashCode());
    spawnerZdo.SetConnection(ZDOExtraData.ConnectionType.Spawned, creatureZdo.m_uid);
    if (creatureDead)
    {
        ZDOMan.instance.DestroyZDO(creatureZdo);
        spawnerZdo.Set("Server_CreatureRespawn_DeadSince".GetStableHashCode(), DateTime.UtcNow.AddHours(-25).Ticks);
    }
}
PlaceLocation("StartTemple", new Vector3(0f, 30f, 0f), false);
PlaceLocation("TrollCave02", new Vector3(-900f, 40f, 700f), false);
PlaceLocation("Crypt3", new Vector3(1200f, 35f, -500f), true);
Console.WriteLine("World: a server with no players, 3 placed locations each with a Draugr spawner; the Crypt3 Draugr died 25 hours ago.");

GameObject host = new GameObject("BepInEx_Manager");
host.AddComponent<Plugin>();

// The first pass starts 30 s after the world is found, and this small world takes one frame.
for (int frame = 0; frame < 32; frame++)
{
    Time.realtimeSinceStartup += 1f;
    host.SendMessage("Update");
}
host.SendMessage("OnApplicationQuit");
host.SendMessage("OnDestroy");
