using System.Linq;
using BepInEx;
using Landfall.TABS;
using TABS_KingMod;
using UnityEngine;
using Xunit;

// The stand-ins' state is static and shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TABS_KingMod.Tests
{
    // Plays the host once for all tests, as the example does: a handler is put in each GOSLMA hook
    // first, then the game starts and the plug-in is loaded and run until ModCore is done.
    internal static class Host
    {
        internal static int priorHookCalls;

        static Host()
        {
            GOSLMA.EditWeapons = (weapon, team, unit, melee, range, db) => priorHookCalls++;
            GOSLMA.EditClothes = (cloth, item, data, unit, index, db) => priorHookCalls++;
            GOSLMA.EditCombatMoves = (move, index, unit, db) => priorHookCalls++;
            GOSLMA.CodeAfterSpawn = (unit, db) => priorHookCalls++;
            GOSLMA.EditProjectiles = (projectile, hit, unit, db) => priorHookCalls++;
            Game.Start();
            PluginLoader.Load(typeof(ModCore).Assembly);
            while (Engine.Coroutines > 0)
            {
                Engine.Frame();
            }
        }

        internal static LandfallContentDatabase Db => DM.ContentDatabase.Instance().LandfallContentDatabase;

        internal static Unit Spawn(string name, Vector3 position, Team team)
        {
            return Db.UnitBlueprints.Single(blueprint => blueprint.Entity.Name == name).Spawn(position, team);
        }

        // Takes the units of earlier tests out of the scene.
        internal static void ClearUnits()
        {
            foreach (Unit unit in Object.FindObjectsOfType<Unit>())
            {
                Object.Destroy(unit.gameObject);
            }
        }

        internal static void Frames(int count)
        {
            for (int frame = 0; frame < count; frame++)
            {
                Engine.Frame();
            }
        }
    }
}
