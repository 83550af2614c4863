// Stand-in for the SLMA modding library, written from the plug-in's calls: its loader's table of
// the game's prefabs, the faction and unit makers, the object pool, the field setter and the
// five hooks that a mod chains its handlers into.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

public class SLMALoader
{
    private static SLMALoader instance;

    public static Dictionary<string, Dictionary<string, object>> SDic;

    // Created once: SDic holds the game's unit bases under "bases" and its weapons under
    // "weapons", each by name.
    public static SLMALoader GetInstance()
    {
        if (instance == null)
        {
            instance = new SLMALoader();
            LandfallContentDatabase db = DM.ContentDatabase.Instance().LandfallContentDatabase;
            SDic = new Dictionary<string, Dictionary<string, object>>
            {
                ["bases"] = db.UnitBases.ToDictionary(entry => entry.Key, entry => (object)entry.Value),
                ["weapons"] = db.Weapons.ToDictionary(entry => entry.Key, entry => (object)entry.Value)
            };
        }
        return instance;
    }
}

public static class SLMATool
{
    public static Faction CreateFaction(string name, UnitBlueprint[] units, Sprite icon, int index)
    {
        Faction faction = new Faction { index = index };
        faction.Entity.Name = name;
        faction.Entity.Icon = icon;
        faction.Units.AddRange(units ?? new UnitBlueprint[0]);
        DM.ContentDatabase.Instance().LandfallContentDatabase.Factions.Add(faction);
        return faction;
    }

    public static UnitBlueprint CreateUnit(string name, GameObject unitBase, Faction faction, Sprite icon)
    {
        UnitBlueprint unit = new UnitBlueprint { UnitBase = unitBase };
        unit.Entity.Name = name;
        unit.Entity.Icon = icon;
        faction.Units.Add(unit);
        DM.ContentDatabase.Instance().LandfallContentDatabase.UnitBlueprints.Add(unit);
        return unit;
    }

    public static void UnitCost(UnitBlueprint unit, int cost)
    {
        unit.cost = cost;
    }
}

public static class GOSLMA
{
    public static Action<GameObject, Team, Unit, MeleeWeapon, RangeWeapon, LandfallContentDatabase> EditWeapons;
    public static Action<GameObject, CharacterItem, PropItemData, Unit, int, LandfallContentDatabase> EditClothes;
    public static Action<GameObject, int, Unit, LandfallContentDatabase> EditCombatMoves;
    public static Action<Unit, LandfallContentDatabase> CodeAfterSpawn;
    public static Action<GameObject, ProjectileHit, Unit, LandfallContentDatabase> EditProjectiles;
}

public class SLMA
{
    public static SLMA s = new SLMA();

    // Sets a field by name, of any visibility.
    public void SetField(object target, string name, object value)
    {
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }

    public class UPool
    {
        public static UPool MyPool = new UPool();

        public readonly Dictionary<string, Object> objects = new Dictionary<string, Object>();

        // Keeps the object under its name with the hide flags given; the other arguments are the
        // pool's display options, which the stand-in doesn't show.
        public void AddObject(string name, Object obj, bool showInPool, HideFlags hideFlags, Sprite icon, int order, bool replace)
        {
            obj.hideFlags = hideFlags;
            objects[name] = obj;
        }
    }
}
