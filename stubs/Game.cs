// Stand-in for the game's own assembly (Landfall.TABS…, DM), written from the plug-in's calls: its
// content, spawned units with the parts the plug-in reaches, health and death, and the battle
// states. Game.Start, GameState.EnterPlacement and EnterBattle play the game's part for the example.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Events;

namespace Landfall.TABS
{
    public static class Game
    {
        // Creates the service locator and the content database with the game's own prefabs.
        public static void Start()
        {
            new GameObject("ServiceLocator").AddComponent<ServiceLocator>();
            ServiceLocator.AddService<ISaveLoaderService>(new SaveLoaderService());
            LandfallContentDatabase db = new LandfallContentDatabase();
            db.UnitBases["Humanoid"] = new GameObject("Humanoid", true);
            db.Weapons["Gauntlet"] = new GameObject("Gauntlet", true);
            UnitBlueprint peasant = new UnitBlueprint { health = 100f };
            peasant.Entity.Name = "Peasant";
            db.UnitBlueprints.Add(peasant);
            DM.ContentDatabase.instance = new DM.ContentDatabase { LandfallContentDatabase = db };
        }
    }

    public static class GameState
    {
        public abstract class GameStateListener : MonoBehaviour
        {
            public abstract void OnEnterBattleState();

            public abstract void OnEnterPlacementState();
        }

        public static void EnterPlacement()
        {
            foreach (GameStateListener listener in UnityEngine.Object.FindObjectsOfType<GameStateListener>())
            {
                listener.OnEnterPlacementState();
            }
        }

        public static void EnterBattle()
        {
            foreach (GameStateListener listener in UnityEngine.Object.FindObjectsOfType<GameStateListener>())
            {
                listener.OnEnterBattleState();
            }
        }
    }

    public enum Team
    {
        Red,
        Blue
    }

    public enum DamageType
    {
        Default
    }

    public class DatabaseEntity
    {
        public string Name;
        public Sprite Icon;
    }

    public class Faction : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public List<UnitBlueprint> Units = new List<UnitBlueprint>();
        public int index;
    }

    public class UnitBlueprint : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public GameObject UnitBase;
        public int cost;
        public float health = 100f;
        public float healthMultiplier = 1f;
        public float damageMultiplier = 1f;
        public float minSizeRandom = 1f;
        public float maxSizeRandom = 1f;
        public float sizeMultiplier = 1f;
        public float movementSpeedMuiltiplier = 1f;
        public float attackSpeedMultiplier = 1f;
        public GameObject RightWeapon;
        public GameObject LeftWeapon;
        public bool holdinigWithTwoHands;
        public List<IMovementComponent> MovementComponents = new List<IMovementComponent>();
        public GameObject[] objectsToSpawnAsChildren = new GameObject[0];
        private UnitBlueprint[] Riders = new UnitBlueprint[0];

        // Spawns this unit for a team: its parts on a root object, three rigs, a ground checker,
        // and copies of its weapons and extra children.
        public Unit Spawn(Vector3 position, Team team)
        {
            GameObject root = new GameObject(Entity.Name);
            root.transform.position = position;
            Unit unit = root.AddComponent<Unit>();
            DataHandler data = root.AddComponent<DataHandler>();
            root.AddComponent<UnitSounds>();
            root.AddComponent<GeneralInput>();
            data.allRigs = root.AddComponent<RigidbodyHolder>();
            data.allRigs.AllRigs = new[] { "Hip", "Torso", "Head" }.Select((name, i) =>
            {
                GameObject rig = Child(root, name, position);
                rig.transform.position.y += 0.5f * i;
                rig.AddComponent<Collider>();
                return rig.AddComponent<Rigidbody>();
            }).ToArray();
            Child(root, "GroundChecker", position).AddComponent<GroundChecker>();
            unit.unitBlueprint = this;
            unit.Team = team;
            unit.data = data;
            data.unit = unit;
            data.mainRig = data.allRigs.AllRigs[0];
            data.health = health * healthMultiplier;
            data.healthHandler = root.AddComponent<HealthHandler>();
            HoldingHandler holding = root.AddComponent<HoldingHandler>();
            holding.rightObject = RightWeapon != null ? UnityEngine.Object.Instantiate(RightWeapon, root.transform) : null;
            holding.leftObject = LeftWeapon != null ? UnityEngine.Object.Instantiate(LeftWeapon, root.transform) : null;
            foreach (GameObject child in objectsToSpawnAsChildren)
            {
                UnityEngine.Object.Instantiate(child, root.transform);
            }
            World.Active.GetOrCreateManager<TeamSystem>().units.Add(unit);
            return unit;
        }

        private static GameObject Child(GameObject root, string name, Vector3 position)
        {
            GameObject child = new GameObject(name);
            child.transform.parent = root.transform;
            child.transform.position = position;
            return child;
        }
    }

    public class Unit : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint;
        public Team Team;
        public DataHandler data;
        public bool dead;
    }

    public class DataHandler : MonoBehaviour
    {
        public Unit unit;
        public Rigidbody mainRig;
        public RigidbodyHolder allRigs;
        public HealthHandler healthHandler;
        public float health;
        public bool Dead;
    }

    // Harmony patches these methods, so the JIT must not inline them into their callers.
    public class HealthHandler : MonoBehaviour
    {
        private Unit unit;
        private DataHandler data;
        private UnitSounds sounds;
        private bool invulnerable;
        private bool willBeRewived;
        private Collider[] colliders = new Collider[10];
        public Action DieAction;
        public UnityEvent deathEvent = new UnityEvent();
        public Action<Unit> UnitDied;

        private void Awake()
        {
            unit = GetComponent<Unit>();
            data = GetComponent<DataHandler>();
            sounds = GetComponent<UnitSounds>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType)
        {
            if (invulnerable || data.Dead)
            {
                return;
            }
            data.health -= damage;
            if (data.health <= 0f)
            {
                Die(damager);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInvulnerable(bool invulnerable)
        {
            this.invulnerable = invulnerable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(Unit damager)
        {
            RunDeath(damager);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(bool wasKilledRemotely)
        {
            RunDeath(null);
        }

        // The game's death steps, run once; an invulnerable unit stays alive.
        private void RunDeath(Unit damager)
        {
            if (invulnerable || data.Dead)
            {
                return;
            }
            DieAction?.Invoke();
            deathEvent.Invoke();
            UnitDied?.Invoke(unit);
            CheckDeathAchievements(damager);
            data.Dead = true;
            unit.dead = true;
        }

        // The stand-in has no achievements to award.
        private void CheckDeathAchievements(Unit damager)
        {
        }
    }

    public class UnitSounds : MonoBehaviour
    {
        public void PlayDeathSound(float volume, Vector3 position)
        {
            Debug.Log("death sound (" + volume + ") at " + position);
        }
    }

    public class HoldingHandler : MonoBehaviour
    {
        public GameObject rightObject;
        public GameObject leftObject;

        // The held weapons leave the unit.
        public void LetGoOfAll()
        {
            foreach (GameObject held in new[] { rightObject, leftObject }.Where(held => held != null))
            {
                held.transform.parent = null;
            }
            rightObject = leftObject = null;
        }
    }

    public class RigidbodyHolder : MonoBehaviour
    {
        public Rigidbody[] AllRigs;
    }

    public class GroundChecker : MonoBehaviour
    {
    }

    public class GeneralInput : MonoBehaviour
    {
        public bool shift;
    }

    public class ServiceLocator : MonoBehaviour
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void AddService<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public static T GetService<T>() where T : class
        {
            return services.TryGetValue(typeof(T), out object service) ? (T)service : null;
        }
    }

    public interface ISaveLoaderService
    {
    }

    internal class SaveLoaderService : ISaveLoaderService
    {
    }

    public class LandfallContentDatabase
    {
        public Dictionary<string, GameObject> UnitBases = new Dictionary<string, GameObject>();
        public Dictionary<string, GameObject> Weapons = new Dictionary<string, GameObject>();
        public List<Faction> Factions = new List<Faction>();
        public List<UnitBlueprint> UnitBlueprints = new List<UnitBlueprint>();
    }

    public class CharacterItem
    {
    }

    public class PropItemData
    {
    }

    public class MeleeWeapon
    {
    }

    public class RangeWeapon
    {
    }

    public class ProjectileHit
    {
    }
}

namespace Landfall.TABS.AI.Systems
{
    public class TeamSystem
    {
        internal readonly List<Unit> units = new List<Unit>();

        // A fresh list of the team's units that are alive and still in the scene.
        public List<Unit> GetTeamUnits(Team team)
        {
            return units.Where(unit => unit.Team == team && !unit.dead && unit.gameObject.InScene).ToList();
        }
    }
}

namespace Landfall.TABS.AI.Components.Modifiers
{
    public interface IMovementComponent
    {
    }

    public struct KeepPreferredDistance : IMovementComponent
    {
    }
}

namespace DM
{
    public class ContentDatabase
    {
        internal static ContentDatabase instance;

        public Landfall.TABS.LandfallContentDatabase LandfallContentDatabase;

        public static ContentDatabase Instance()
        {
            return instance;
        }
    }
}
