/*
 * Checks the state left once Host has loaded the plug-in: the King faction with its single unit
 * and stats, the icon drawn in code, and the hook chains in GOSLMA. It then drives placement and
 * battle frames to see the Kill component move the king onto enemies and kill them. Host's static
 * setup runs on first use, so the content database is already filled when these assertions read
 * it.
 */
using System;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using UnityEngine;
using Xunit;

namespace TABS_KingMod.Tests
{
    public class ModCoreTests
    {
        [Fact]
        public void ModCoreCreatesTheKingAndChainsItsHandlersFirst()
        {
            Faction faction = Host.Db.Factions.Single(each => each.Entity.Name == "King");
            UnitBlueprint king = Assert.Single(faction.Units);
            Assert.Equal("king", king.Entity.Name);
            Assert.Equal(6666, faction.index);
            Assert.Equal(9999999, king.cost);
            // Comparing tuples checks every multiplier in one assertion; member names are spelled
            // exactly as the blueprint declares them.
            Assert.Equal((8000f, 1f, 1e+14f, 7.5f, 999f), (king.health, king.healthMultiplier, king.damageMultiplier, king.movementSpeedMuiltiplier, king.attackSpeedMultiplier));
            Assert.Equal((1f, 1f, 1f, false), (king.minSizeRandom, king.maxSizeRandom, king.sizeMultiplier, king.holdinigWithTwoHands));
            Assert.IsType<KeepPreferredDistance>(Assert.Single(king.MovementComponents));
            Assert.Empty(king.objectsToSpawnAsChildren);
            Assert.NotNull(king.RightWeapon.GetComponent<Kill>());
            Assert.NotNull(king.LeftWeapon.GetComponent<Kill>());
            Assert.Equal(HideFlags.DontSave, SLMA.UPool.MyPool.objects["Model"].hideFlags);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<TABS_KingModItems>());

            Assert.Same(faction.Entity.Icon, king.Entity.Icon);
            Texture2D icon = king.Entity.Icon.texture;
            Assert.Equal(64, icon.width);
            // Pixels 16 and 47 along row and column 30 are black, and 15 and 48 are white, so the
            // black shape's edges lie exactly on 16 and 47 of the 64-pixel icon.
            foreach (int edge in new[] { 16, 47 })
            {
                Assert.Equal(Color.black, icon.GetPixel(edge, 30));
                Assert.Equal(Color.black, icon.GetPixel(30, edge));
            }
            foreach (int outside in new[] { 15, 48 })
            {
                Assert.Equal(Color.white, icon.GetPixel(outside, 30));
                Assert.Equal(Color.white, icon.GetPixel(30, outside));
            }

            // Each hook must hold two handlers: UnitManager's in front, then the one Host added
            // before the game started.
            Delegate[] hooks = { GOSLMA.EditWeapons, GOSLMA.EditClothes, GOSLMA.EditCombatMoves, GOSLMA.CodeAfterSpawn, GOSLMA.EditProjectiles };
            int before = Host.priorHookCalls;
            foreach (Delegate hook in hooks)
            {
                Delegate[] handlers = hook.GetInvocationList();
                Assert.Equal(2, handlers.Length);
                Assert.Equal(typeof(UnitManager), handlers[0].Method.DeclaringType);
                // Every argument is null, so UnitManager's handler must tolerate nulls; the call
                // then reaches Host's handler, and five hooks add five calls.
                hook.DynamicInvoke(new object[hook.Method.GetParameters().Length]);
            }
            Assert.Equal(before + 5, Host.priorHookCalls);
        }

        [Fact]
        public void KillCarriesTheKingOntoTheNearestEnemyAndKillsItInBattle()
        {
            Host.ClearUnits();
            Unit king = Host.Spawn("king", Vector3.zero, Team.Blue);
            Unit near = Host.Spawn("Peasant", new Vector3(3, 0, 0), Team.Red);
            Unit far = Host.Spawn("Peasant", new Vector3(-9, 0, 4), Team.Red);

            // During placement the king jumps onto the nearer Peasant, which is 3 away against
            // about 9.85 for the other, but kills nothing yet.
            GameState.EnterPlacement();
            Host.Frames(3);
            Assert.All(king.data.allRigs.AllRigs, rig => Assert.Equal(new Vector3(3, 0, 0), rig.position));
            Assert.False(near.dead);

            // In battle both enemies end dead at 0 health, and the king is left at the far
            // Peasant's position, the last one it moved onto.
            GameState.EnterBattle();
            Host.Frames(3);
            Assert.All(new[] { near, far }, enemy => Assert.True(enemy.dead && enemy.data.Dead && enemy.data.health == 0));
            Assert.Equal(new Vector3(-9, 0, 4), king.data.mainRig.position);
            Assert.False(king.dead);
        }

        [Fact]
        public void KillLeavesTheKingInPlaceWithNoEnemy()
        {
            // A same-team unit is not a target, so the king stays where it spawned and the
            // teammate lives.
            Host.ClearUnits();
            Unit king = Host.Spawn("king", new Vector3(1, 0, 2), Team.Blue);
            Unit teammate = Host.Spawn("Peasant", new Vector3(5, 0, 0), Team.Blue);

            GameState.EnterBattle();
            Host.Frames(3);
            Assert.Equal(new Vector3(1, 0, 2), king.data.mainRig.position);
            Assert.False(teammate.dead);
        }
    }
}
