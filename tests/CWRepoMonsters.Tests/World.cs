using System.Linq;
using CWRepoMonsters.Example;
using Photon.Pun;
using UnityEngine;

namespace CWRepoMonsters.Tests
{
    /// <summary>The host's part that the tests share: a fresh level with the local player, and
    /// a monster spawned through MonsterNet as the master.</summary>
    static class World
    {
        static bool _menu;

        /// <summary>The level's round buys nothing unless round is set, so only the tests that
        /// want its monsters meet them.</summary>
        public static Player Level(string scene = "TestLevel", bool round = false)
        {
            Game.LoadPlugin();
            PhotonNetwork.IsMasterClient = true;
            if (!_menu) { Game.LoadMenu(); Host.Step(0.1f); _menu = true; }
            var player = Game.LoadLevel(scene);
            if (!round) Object.FindObjectOfType<DefaultNamespace.RoundSpawner>().roundBudget = 0;
            Random.InitState(0);
            Host.Step(0.5f);
            return player;
        }

        /// <summary>Runs frames until done holds or the seconds are up.</summary>
        public static bool Until(System.Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.1f) Host.Step(0.1f);
            return done();
        }

        /// <summary>A solid block on the Terrain layer.</summary>
        public static GameObject Wall(Vector3 center, Vector3 size)
        {
            var w = GameObject.CreatePrimitive(PrimitiveType.Cube);
            w.layer = LayerMask.NameToLayer("Terrain");
            w.transform.position = center;
            w.transform.localScale = size;
            return w;
        }

        public static Monster Spawn(string id, Vector3 pos, float yaw = 0f)
        {
            var def = Plugin.Cache.Get(id);
            MonsterNet.Instance.RequestSpawn(def.Index, pos, yaw);
            return MonsterNet.Instance.Monsters.Values.Last(m => m != null && m.Def == def);
        }
    }
}
