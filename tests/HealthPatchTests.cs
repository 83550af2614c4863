/*
 * Checks that the king's health handler shrugs off damage, death calls and attempts to drop
 * invulnerability, while ordinary units still lose health and die, and that one blow from the king
 * kills even an invulnerable unit. Each test clears the scene through Host and spawns units by
 * name. A private helper builds a sword-holding guard, makes it invulnerable, counts UnitDied
 * raises and strikes it once with the king. The last two tests compare that forced death with
 * willBeRewived false and true.
 */
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace TABS_KingMod.Tests
{
    public class HealthPatchTests
    {
        [Fact]
        public void KingCannotBeHurtOrKilledWhileOthersCan()
        {
            // Units left by earlier tests would otherwise stay in the scene.
            Host.ClearUnits();
            Unit king = Host.Spawn("king", Vector3.zero, Team.Blue);
            Unit peasant = Host.Spawn("Peasant", new Vector3(2, 0, 0), Team.Red);
            HealthHandler health = king.data.healthHandler;

            // Every route that could harm the king is tried; afterwards health must still be the
            // blueprint's 8000 and the unit alive.
            health.TakeDamage(500f, Vector3.zero, peasant, DamageType.Default);
            health.Die(peasant);
            health.Die(true);
            health.SetInvulnerable(false);
            Assert.Equal(8000f, king.data.health);
            Assert.False(king.dead || king.data.Dead);
            // The private flag is read through Traverse; SetInvulnerable(false) must have left it
            // true.
            Assert.True(Traverse.Create(health).Field("invulnerable").GetValue<bool>());

            // A Peasant hit for 60 drops to 40, so it starts at 100; a second 60 would take it to
            // -20, and it must then be dead.
            peasant.data.healthHandler.TakeDamage(60f, Vector3.zero, null, DamageType.Default);
            Assert.Equal(40f, peasant.data.health);
            peasant.data.healthHandler.TakeDamage(60f, Vector3.zero, null, DamageType.Default);
            Assert.True(peasant.dead && peasant.data.Dead);
        }

        [Fact]
        public void KingsStrikeKillsAndForcesDeathOnAnInvulnerableUnit()
        {
            Host.ClearUnits();
            Unit king = Host.Spawn("king", Vector3.zero, Team.Blue);
            Unit peasant = Host.Spawn("Peasant", new Vector3(2, 0, 0), Team.Red);
            // One point of damage is enough because the attacker is the king.
            peasant.data.healthHandler.TakeDamage(1f, Vector3.zero, king, DamageType.Default);
            Assert.True(peasant.dead && peasant.data.Dead);

            // With willBeRewived false, UnitDied is raised exactly once, the Sword part is
            // removed, no GroundChecker remains and every rig sits on layer 9.
            Unit guard = StruckWhileInvulnerable(king, rewived: false, out int heard);
            Assert.Equal(1, heard);
            Assert.True(guard.dead && guard.data.Dead);
            Assert.DoesNotContain(guard.GetComponentsInChildren<Transform>(), part => part.gameObject.name == "Sword");
            Assert.Empty(guard.GetComponentsInChildren<GroundChecker>());
            Assert.All(guard.data.allRigs.AllRigs, rig => Assert.Equal(9, rig.gameObject.layer));
        }

        [Fact]
        public void ForcedDeathOfAUnitToBeRevivedKeepsItsRigsAndGroundCheckers()
        {
            Host.ClearUnits();
            Unit king = Host.Spawn("king", Vector3.zero, Team.Blue);
            // With willBeRewived true, Dead is still set, but GroundCheckers stay and the rigs
            // stay on layer 0.
            Unit guard = StruckWhileInvulnerable(king, rewived: true, out int heard);
            Assert.True(guard.data.Dead);
            Assert.NotEmpty(guard.GetComponentsInChildren<GroundChecker>());
            Assert.All(guard.data.allRigs.AllRigs, rig => Assert.Equal(0, rig.gameObject.layer));
        }

        // An invulnerable unit holding a sword, struck once by the king.
        private static Unit StruckWhileInvulnerable(Unit king, bool rewived, out int heard)
        {
            // The blueprint is built in code, and its right weapon is named "Sword", the name the
            // first strike test searches for.
            UnitBlueprint blueprint = new UnitBlueprint { RightWeapon = new GameObject("Sword", true) };
            Unit guard = blueprint.Spawn(new Vector3(0, 0, 3), Team.Red);
            HealthHandler health = guard.data.healthHandler;
            // The flag must be set before the strike, because the handler reads it while forcing
            // death.
            Traverse.Create(health).Field("willBeRewived").SetValue(rewived);
            health.SetInvulnerable(true);
            int count = 0;
            // Subscribing before TakeDamage lets count catch only the raises caused by this one
            // strike.
            health.UnitDied += unit => count++;
            health.TakeDamage(1f, Vector3.zero, king, DamageType.Default);
            heard = count;
            return guard;
        }
    }
}
