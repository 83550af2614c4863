// The host's part: starts the stand-in game, loads the plug-in as BepInEx does, places the king
// and one enemy for each "x,y,z" argument, runs placement and battle, and prints what came of it.
using System;
using System.Linq;
using BepInEx;
using Landfall.TABS;
using TABS_KingMod;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        Game.Start();
        PluginLoader.Load(typeof(ModCore).Assembly);
        // Frames run until every coroutine started so far has ended, so any work deferred to
        // coroutines is done before the database is read; if none was started, no frame runs here
        // and no Start is called yet.
        while (Engine.Coroutines > 0)
        {
            Engine.Frame();
        }

        LandfallContentDatabase db = DM.ContentDatabase.Instance().LandfallContentDatabase;
        // Single throws unless exactly one faction is named "King", and the next line likewise
        // needs that faction to hold exactly one unit.
        Faction faction = db.Factions.Single(each => each.Entity.Name == "King");
        UnitBlueprint king = faction.Units.Single();
        Console.WriteLine("faction " + faction.Entity.Name + " (" + faction.index + ") holds unit " + king.Entity.Name
            + ": health " + king.health + " x" + king.healthMultiplier + ", damage x" + king.damageMultiplier
            + ", speed x" + king.movementSpeedMuiltiplier + ", attack speed x" + king.attackSpeedMultiplier + ", cost " + king.cost);

        Unit kingUnit = king.Spawn(Vector3.zero, Team.Blue);
        UnitBlueprint peasant = db.UnitBlueprints.Single(each => each.Entity.Name == "Peasant");
        // Each argument must be three comma-separated numbers, parsed in the current culture:
        // "3,0,-2" puts a peasant at (3, 0, -2). Fewer parts throw, extra parts are ignored, and
        // no arguments give no enemies.
        Unit[] enemies = args.Select(arg => arg.Split(',').Select(float.Parse).ToArray())
            .Select(xyz => peasant.Spawn(new Vector3(xyz[0], xyz[1], xyz[2]), Team.Red)).ToArray();

        GameState.EnterPlacement();
        RunFrames();
        Console.WriteLine("after placement the king stands at " + kingUnit.data.mainRig.position);
        Console.WriteLine("king's health before the enemies strike: " + kingUnit.data.health);
        foreach (Unit enemy in enemies)
        {
            // Each enemy lands one 50-point strike, so three enemies take up to 150 from the
            // king's health; the next print shows how much took effect.
            kingUnit.data.healthHandler.TakeDamage(50f, Vector3.zero, enemy, DamageType.Default);
        }
        Console.WriteLine("king's health after " + enemies.Length + " strikes: " + kingUnit.data.health);

        GameState.EnterBattle();
        RunFrames();
        Console.WriteLine("after battle " + enemies.Count(enemy => !enemy.dead) + " of " + enemies.Length + " enemies live; the king "
            + (kingUnit.dead ? "is dead" : "lives") + " with health " + kingUnit.data.health);
    }

    private static void RunFrames()
    {
        // A fixed 30 frames: behaviours and coroutines that need more are cut off before the next
        // print.
        for (int frame = 0; frame < 30; frame++)
        {
            Engine.Frame();
        }
    }
}
