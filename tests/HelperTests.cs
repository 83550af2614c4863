/*
 * Exercises the mod's helpers on their own: loading a sprite from an embedded image, the item
 * registry singleton, Harmony patch registration, and the rider setter on a blueprint.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace TABS_KingMod.Tests
{
    public class HelperTests
    {
        [Fact]
        public void SpriteLoaderLoadsAnEmbeddedImageAndRefusesAMissingName()
        {
            Sprite sprite = SpriteLoader.CreateSpriteFromEmbeddedResource("TABS_KingMod.Resources.blank.png");
            // The embedded image must come back as an 8 by 8 texture with point filtering, and the
            // sprite must cover all of it.
            Assert.Equal((8, 8, FilterMode.Point), (sprite.texture.width, sprite.texture.height, sprite.texture.filterMode));
            Assert.Equal(new Rect(0, 0, 8, 8), sprite.rect);
            Assert.Equal(new Vector2(0.5f, 0.5f), sprite.pivot);
            Assert.Equal(Color.white, sprite.texture.GetPixel(7, 0));
            // An unknown resource name must throw ArgumentException rather than return null.
            Assert.Throws<ArgumentException>(() => SpriteLoader.CreateSpriteFromEmbeddedResource("TABS_KingMod.Resources.none.png"));
        }

        [Fact]
        public void ItemRegistryKeepsEachNameOnce()
        {
            TABS_KingModItems items = TABS_KingModItems.GetInstance();
            // GetInstance hands back the same registry on every call.
            Assert.Same(items, TABS_KingModItems.GetInstance());
            Item sword = new Item { name = "registry sword", Kind = Item.ItemKind.Weapon };
            items.AddItem(sword);
            Assert.Same(sword, items.GetItem("registry sword"));
            // An unknown name yields a default Item, with a null name and Kind Other, rather than
            // null.
            Item missing = items.GetItem("never added");
            Assert.Null(missing.name);
            Assert.Equal(Item.ItemKind.Other, missing.Kind);
            // Adding a second item under a name already in use throws, even though it is a
            // different object.
            Assert.Throws<ArgumentException>(() => items.AddItem(new Item { name = "registry sword" }));
        }

        [Fact]
        public void HarmonyPatchAppliesThePatchesUnderItsId()
        {
            // Constructing harmonyPatch applies the patches; every public overload of the three
            // patched methods must then list that owner id.
            new harmonyPatch();
            foreach (MethodInfo method in typeof(HealthHandler).GetMethods())
            {
                if (method.Name == "Die" || method.Name == "SetInvulnerable" || method.Name == "TakeDamage")
                {
                    Assert.Contains("com.TABS_Mod.com", Harmony.GetPatchInfo(method).Owners);
                }
            }
        }

        [Fact]
        public void SetRidersSetsTheBlueprintsRiders()
        {
            UnitBlueprint blueprint = new UnitBlueprint();
            UnitBlueprint[] riders = { new UnitBlueprint() };
            UnitManager.SetRiders(blueprint, riders);
            // The field must hold the very array passed in, not a copy.
            Assert.Same(riders, Traverse.Create(blueprint).Field("Riders").GetValue());
        }
    }
}
