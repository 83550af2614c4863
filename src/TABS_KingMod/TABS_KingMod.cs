/*
 * Adds a custom unit named king to the game through the SLMA toolkit and uses Harmony patches on
 * HealthHandler to keep that unit alive and make its hits lethal. ModCore is the entry point. Its
 * coroutine waits for the game's services, builds the faction and unit in UnitManager.Init,
 * applies the Harmony patch classes in the assembly, chains UnitManager's hooks ahead of the
 * existing SLMA hooks, and runs EditBlueprint over each loaded blueprint. The patches recognise
 * the unit only by its blueprint entity name "king", the same string Init passes to CreateUnit.
 * The Kill component is attached to the Gauntlet weapon the king holds; every frame it pulls its
 * owner onto the nearest enemy, and once battle starts it also kills that enemy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

using System.IO;
using System.Reflection;


using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Systems;

using Unity.Entities;


namespace TABS_KingMod
{
    // 图片解析
    public class SpriteLoader { 
        /// <summary>
        /// Reads the whole named manifest resource of the executing assembly into memory, decodes
        /// it into a point-filtered texture and wraps the full texture in a sprite pivoted at its
        /// centre; throws ArgumentException when the resource does not exist.
        /// </summary>
        public static Sprite CreateSpriteFromEmbeddedResource(string resourceName)
        {
            using (Stream stream = Assembly
                        .GetExecutingAssembly()
                        .GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                throw new ArgumentException(

                    "Embedded resource '" + resourceName + "' not found.", nameof(resourceName));
                // The 4 by 4 size is only a placeholder, since LoadImage resizes the texture to
                // the decoded image.
                Texture2D tex = new Texture2D(4, 4);
                
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, (int)stream.Length);
                tex.filterMode = FilterMode.Point;
                ImageConversion.LoadImage(tex, data);
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }
    }

    // 补丁
    public class harmonyPatch
    {
        /// <summary>
        /// Static so the patch classes and any later caller share the one Harmony instance created
        /// in Awake.
        /// </summary>
        public static Harmony harmony;


        public DataHandler godDataHandler;

        /// <summary>
        /// Construction runs Awake and then Start, so the Harmony instance exists before PatchAll
        /// uses it.
        /// </summary>
        public harmonyPatch()
        {
            Awake();
            Start();
        }

        public void Awake()
        {
            harmony = new Harmony("com.TABS_Mod.com");
        }

        public void Start()
        {
            // PatchAll scans the assembly for HarmonyPatch-attributed classes, including the
            // classes nested below.
            harmony.PatchAll();
            Debug.Log("补丁已全部运行");
        }

        // king 单位不可被击杀
        // 1. 拦截带 Unit 的 Die
        [HarmonyPatch(typeof(HealthHandler))]
        [HarmonyPatch("Die", new Type[] { typeof(Unit) })]
        public static class HealthHandler_Die_Patch_Unit
        {
            // Returning false skips the original Die, so a unit whose blueprint entity is named
            // king cannot die through this overload. The unit is read from the handler's private
            // field through Traverse.
            private static bool Prefix(HealthHandler __instance, Unit damager)
            {
                // 获取私有字段 unit
                var unit = Traverse.Create(__instance).Field("unit").GetValue<Unit>();


                if (unit != null && unit.unitBlueprint != null)
                {
                    string name = unit.unitBlueprint.Entity.Name;
                    if (name == "king")
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // 2. 拦截带 bool 的 Die
        [HarmonyPatch(typeof(HealthHandler))]
        [HarmonyPatch("Die", new Type[] { typeof(bool) })]
        public static class HealthHandler_Die_Patch_Bool
        {
            // Same guard for the Die overload that takes a bool, so both Die overloads are blocked
            // for the king.
            private static bool Prefix(HealthHandler __instance, bool wasKilledRemotely)
            {
                var unit = Traverse.Create(__instance).Field("unit").GetValue<Unit>();

                if (unit != null && unit.unitBlueprint != null)
                {
                    string name = unit.unitBlueprint.Entity.Name;
                    if (name == "king")
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(HealthHandler))]
        [HarmonyPatch("SetInvulnerable")]
        public static class HealthHandler_SetInvulnerable_Patch
        {
            /// <summary>
            /// Whenever the king's handler is made vulnerable, it is switched straight back.
            /// SetInvulnerable(false) runs, this postfix sees false and calls
            /// SetInvulnerable(true), and that nested call's postfix sees true and does nothing, so
            /// the recursion stops after one level.
            /// </summary>
            private static void Postfix(HealthHandler __instance, bool invulnerable)
            {
                var unit = Traverse.Create(__instance).Field("unit").GetValue<Unit>();
                
                if (unit != null && unit.unitBlueprint != null)
                {
                    string name = unit.unitBlueprint.Entity.Name;
                    
                    if (name  == "king" && !invulnerable)
                    {
                        __instance.SetInvulnerable(true);
                    }
                }

            }
        }



        [HarmonyPatch(typeof(HealthHandler))]
        [HarmonyPatch("TakeDamage", new Type[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) })]
        public static class HealthHandler_TakeDamage_Patch
        {
            // 私有字段反射
            private static bool Prefix(HealthHandler __instance, Unit damager, ref float damage)
            {
                // When the attacker is the king, any amount of damage becomes a kill. Die is
                // called first, and if the victim's DataHandler is still not marked Dead
                // afterwards, ForceDie replays the death steps by hand. Returning false means the
                // original damage is never applied.
                if (damager?.unitBlueprint?.Entity.Name == "king")
                {
                    // 调用死亡逻辑
                    __instance.Die(damager);

                    // 获取 DataHandler 并调用 ForceDie
                    var data = Traverse.Create(__instance).Field("data").GetValue<DataHandler>();
                    // Without a DataHandler nothing can be forced, but the original TakeDamage is
                    // still skipped.
                    if (data == null) return false;
                    if (!data.Dead)
                    {
                        ForceDie(__instance, damager);
                    }
                    return false;
                }
                return true;
            }

            // Reproduces death steps through private members reached with Traverse. It invokes the
            // die callbacks and events, runs the achievement check, sets the dead flags, plays the
            // death sound and drops held items. Unless the unit is flagged for revival, it also
            // destroys its ground checkers and moves its rigidbodies to layer 9.
            private static void ForceDie(HealthHandler instance, Unit damager)
            {
                var traverse = Traverse.Create(instance);

                // 获取 DataHandler
                var data = traverse.Field("data").GetValue<DataHandler>();
                if (data == null) return;
                // Keeps the sequence from running a second time for a unit already marked Dead.
                if (data.Dead) return;

                // 获取并调用 DieAction
                Action dieAction = traverse.Field("DieAction").GetValue<Action>();
                if (dieAction != null)
                    dieAction.Invoke();

                // 获取并调用 deathEvent
                UnityEvent deathEvent = traverse.Field("deathEvent").GetValue<UnityEvent>();
                deathEvent?.Invoke();

                // 获取并调用 UnitDied
                Action<Unit> unitDied = traverse.Field("UnitDied").GetValue<Action<Unit>>();
                if (unitDied != null)
                    unitDied.Invoke(traverse.Field("unit").GetValue<Unit>());

                // 调用 CheckDeathAchievements
                traverse.Method("CheckDeathAchievements", new[] { typeof(Unit) })
                        .GetValue(damager);

                // 设置 Dead 标志
                data.Dead = true;
                // Both the DataHandler flag and the unit's own dead flag are set, so code reading
                // either one sees the death.
                data.unit.dead = true;

                // 播放死亡音效
                UnitSounds sounds = traverse.Field("sounds").GetValue<UnitSounds>();
                if (sounds != null)
                {
                    // The sound is placed at the world origin when the unit has no main rig.
                    Vector3 rigPos = data.mainRig != null ? data.mainRig.position : Vector3.zero;
                    sounds.PlayDeathSound(0.5f, rigPos);
                }

                // 死亡后让持有处理器丢弃所有物品
                HoldingHandler holder = instance.GetComponent<HoldingHandler>();
                if (holder != null)
                {
                    holder.LetGoOfAll();
                }

                // 不是可复活的单位，则禁用某些组件
                bool willBeRevived = traverse.Field("willBeRewived").GetValue<bool>();
                if (!willBeRevived)
                {
                    GroundChecker[] checkers = instance.GetComponentsInChildren<GroundChecker>();
                    foreach (GroundChecker gc in checkers)
                    {
                        UnityEngine.Object.Destroy(gc);
                    }
                    RigidbodyHolder rigHolder = instance.GetComponent<RigidbodyHolder>();
                    if (rigHolder != null)
                    {
                        Rigidbody[] rigs = rigHolder.AllRigs;
                        foreach (Rigidbody rb in rigs)
                        {
                            if (rb != null) rb.gameObject.layer = 9;
                        }
                    }

                }

                // 偶尔让附近一名友方单位的输入按下 shift
                if (UnityEngine.Random.value > 0.995f)
                {
                    // Reached on roughly 0.5 percent of deaths, since Random.value must exceed
                    // 0.995. The private colliders array serves as the overlap buffer, so at most
                    // its length of hits are found within a random radius of 1 to 2. The first hit
                    // whose parent GeneralInput belongs to a unit on the dying unit's team gets
                    // shift pressed, and the search then stops.
                    Rigidbody mainRig = data.mainRig;
                    if (mainRig != null)
                    {
                        Collider[] colliders = traverse.Field("colliders").GetValue<Collider[]>();
                        int count = Physics.OverlapSphereNonAlloc(
                            mainRig.position,
                            UnityEngine.Random.Range(1f, 2f),
                            colliders);
                        for (int i = 0; i < count; i++)
                        {
                            var input = colliders[i].GetComponentInParent<GeneralInput>();
                            if (input != null)
                            {
                                var candidate = input.GetComponentInParent<Unit>();
                                if (candidate != null &&
                                    candidate.Team == instance.transform.root.GetComponent<Unit>().Team)
                                {
                                    input.shift = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A second prefix on the same TakeDamage overload, keyed on the victim instead of the
        /// attacker: when the damaged unit is the king, returning false drops the damage entirely.
        /// </summary>
        [HarmonyPatch(typeof(HealthHandler))]
        [HarmonyPatch("TakeDamage", new Type[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) })]
        public static class HealthHandler_TakeDamage_Patch2
        {
            // 私有字段反射
            private static bool Prefix(HealthHandler __instance, Unit damager, ref float damage)
            {
                var unit = Traverse.Create(__instance).Field("unit").GetValue<Unit>();
                if (unit != null && unit.unitBlueprint != null)
                {


                    if (unit.unitBlueprint.Entity.Name  == "king")
                    {
                        return false;
                    }

                }
                return true;
            }
        }
    }




    // 必杀
    public class Kill : GameState.GameStateListener
    {
        /// <summary>
        /// unit is the owner found above the weapon; OnBattle switches the component from only
        /// chasing to chasing and killing.
        /// </summary>
        private Unit unit;
        private TeamSystem m_teamSystem;
        private bool OnBattle;
        public override void OnEnterBattleState()
        {
            OnBattle = true;
        }
        public override void OnEnterPlacementState()
        {
            
        }
        public void Start()
        {
            // The component sits on the weapon, so the owning Unit is found by walking up the
            // hierarchy.
            unit = GetComponentInParent<Unit>();
            m_teamSystem = World.Active.GetOrCreateManager<TeamSystem>();
            
        }
        /// <summary>
        /// Runs every frame. Any team other than Blue treats Blue as the enemy, and Blue treats Red
        /// as the enemy. Enemies are sorted by distance from this unit's main rig, and every rig of
        /// this unit is moved onto the nearest enemy's main rig position.
        /// </summary>
        public void Update()
        {
            if(OnBattle){
                List<Unit> enemyUnits = (unit.Team == Team.Blue)
                        ? m_teamSystem.GetTeamUnits(Team.Red)
                        : m_teamSystem.GetTeamUnits(Team.Blue);

                if (enemyUnits.Count == 0)
                {
                    return;
                }

                // 按距离排序
                enemyUnits.Sort((x, y) => 
                    Vector3.Distance(unit.data.mainRig.position, x.data.mainRig.position)
                        .CompareTo(Vector3.Distance(unit.data.mainRig.position, y.data.mainRig.position)));

                // 取最近的敌人
                Unit target = enemyUnits[0];


                Vector3 targetPosition = target.data.mainRig.position;
                for (int i = 0; i < unit.data.allRigs.AllRigs.Length; i++)
                {
                    unit.data.allRigs.AllRigs[i].position = targetPosition;
                }
                // Die goes through the patched HealthHandler, so a king target is not killed by
                // this call; the dead flags and zero health below are written regardless.
                target.data.healthHandler.Die(unit);
                target.dead = true;
                target.data.health = 0;
                target.data.Dead = true;

            }
            else{
                // Before battle only the teleport happens, using the same choice of enemy.
                List<Unit> enemyUnits = (unit.Team == Team.Blue)
                        ? m_teamSystem.GetTeamUnits(Team.Red)
                        : m_teamSystem.GetTeamUnits(Team.Blue);

                if (enemyUnits.Count == 0)
                {
                    return;
                }

                // 按距离排序
                enemyUnits.Sort((x, y) => 
                    Vector3.Distance(unit.data.mainRig.position, x.data.mainRig.position)
                        .CompareTo(Vector3.Distance(unit.data.mainRig.position, y.data.mainRig.position)));

                // 取最近的敌人
                Unit target = enemyUnits[0];


                Vector3 targetPosition = target.data.mainRig.position;
                for (int i = 0; i < unit.data.allRigs.AllRigs.Length; i++)
                {
                    unit.data.allRigs.AllRigs[i].position = targetPosition;
                }
            }
        }
    }



    // MOD 入口
    [BepInPlugin("TABS_KingMod", "TABS_KingMod", "1.0")]
    public class ModCore : BaseUnityPlugin
    {
        void Awake()
        {

            // The coroutine is started by its name string, so the method below must keep the name
            // call.
            StartCoroutine("call");
        }

        /// <summary>
        /// Waits until a ServiceLocator exists and the save loader service is registered, then
        /// waits 0.3 seconds of unscaled time before touching SLMA or the content database. Init
        /// must run before the per-blueprint EditBlueprint loop.
        /// </summary>
        IEnumerator call()
        {
            // 等待加载完毕
            yield return new WaitUntil(() => FindObjectOfType<ServiceLocator>() != null);
            yield return new WaitUntil(() => ServiceLocator.GetService<ISaveLoaderService>() != null);
            yield return new WaitForSecondsRealtime(0.3f);
            

            SLMALoader.GetInstance();
            

            LandfallContentDatabase sourceLandfallContentDatabase = DM.ContentDatabase.Instance().LandfallContentDatabase;
            UnitManager.Init(sourceLandfallContentDatabase);

            // Uses modname as the Harmony id and patches every HarmonyPatch class in this
            // assembly.
            new Harmony(UnitManager.modname).PatchAll();

            //把UnitManager.cs导出的操作无缝接入SLMA的操作中,直接一个转移
            GOSLMA.EditWeapons = UnitManager.EditWeapons + GOSLMA.EditWeapons;
            // For each hook, including the weapons hook above, UnitManager's method is the left
            // operand of the delegate combination, so it runs before the handlers GOSLMA already
            // held.
            GOSLMA.EditClothes = UnitManager.EditClothes + GOSLMA.EditClothes;
            GOSLMA.EditCombatMoves = UnitManager.EditCombatMoves + GOSLMA.EditCombatMoves;
            GOSLMA.CodeAfterSpawn = UnitManager.CodeAfterSpawn + GOSLMA.CodeAfterSpawn;
            GOSLMA.EditProjectiles = UnitManager.EditProjectiles + GOSLMA.EditProjectiles;

            
            // FindObjectsOfTypeAll also returns blueprints that are loaded but not placed in a
            // scene, so each blueprint in memory gets one EditBlueprint call.
            Landfall.TABS.UnitBlueprint[] array = Resources.FindObjectsOfTypeAll<Landfall.TABS.UnitBlueprint>();
            for (int i = 0; i < array.Length; i++)
            {
                UnitManager.EditBlueprint(array[i], sourceLandfallContentDatabase);
            }
        }
    }

    public class TABS_KingModItems : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Static, so the registry is shared by all callers and does not depend on the instance;
        /// each item is keyed by its name field.
        /// </summary>
        private static Dictionary<string, Item> items = new Dictionary<string, Item>();
        private static TABS_KingModItems instance { get; set; }


        /// <summary>
        /// Creates the single instance on a new GameObject the first time it is needed and keeps it
        /// across scene loads.
        /// </summary>
        public static TABS_KingModItems GetInstance()
        {
            //从内在(非硬盘)加载已存在的单例
            if (instance == null)
            {
                instance = new GameObject("TABS_KingModItems").AddComponent<TABS_KingModItems>();
                //奇怪的方法,挂载的物体会跳过场景重载而不销毁,避免每次场景切换后访问空对象报错
                DontDestroyOnLoad(instance); 
            }
            return instance;
        }


        public void AddItem(Item item)
        {
            // Dictionary.Add throws ArgumentException if an item with the same name is already
            // registered, and ArgumentNullException for a null name.
            items.Add(item.name, item);
        }

        /// <summary>
        /// Returns the registered item. For an unknown name it returns a fresh Item with a null
        /// name and kind Other, so a miss still gives a non-null result. A null name throws from
        /// TryGetValue.
        /// </summary>
        public Item GetItem(string name)
        {
            Item result = new Item
            {
                name = null,
                Kind = Item.ItemKind.Other
            };
            Item found;
            if (items.TryGetValue(name, out found))
            {
                result = found;
            }
            return result;
        }
    }

    //核心部分
    public static class UnitManager
    {
        public static string modname = "TABS_KingMod";

        public static string modder = "Dorteza";

        private static string com;



        public static void SetRiders(UnitBlueprint me, UnitBlueprint[] riders)
        {
            // Writes the blueprint's Riders field by name through SLMA's SetField helper.
            SLMA.s.SetField(me, "Riders", riders);
        }



        //每个蓝图(拥有单位的完整数据)的加载都会触发一次
        public static void EditBlueprint(Landfall.TABS.UnitBlueprint unit, LandfallContentDatabase db)
        {
        }

        /// <summary>
        /// This hook and the other empty ones here are combined into GOSLMA's delegates by ModCore,
        /// so any body added here runs ahead of the existing handlers.
        /// </summary>
        public static void EditClothes(GameObject cloth, Landfall.TABS.CharacterItem item, Landfall.TABS.PropItemData data, Landfall.TABS.Unit unit, int index, LandfallContentDatabase db)
        {
        }

        public static void EditProjectiles(GameObject proj, ProjectileHit projhit, Landfall.TABS.Unit unit, LandfallContentDatabase db)
        {

        }

        public static void EditCombatMoves(GameObject move, int index, Landfall.TABS.Unit unit, LandfallContentDatabase db)
        {
        }



        public static void CodeAfterSpawn(Landfall.TABS.Unit unit, LandfallContentDatabase db)
        {
        }


        // 在EditBlueprint前只加载一次
        public static void Init(LandfallContentDatabase db)
        {

            //如果用静态字段来存储在其它方法比如EditWeapons里动态生成的物品则无法通过SLMA保存
            TABS_KingModItems instance = TABS_KingModItems.GetInstance();

            
           
            // Builds a 64 by 64 icon. The start (64 - 32) / 2 = 16 and the end 16 + 32 - 1 = 47
            // bound a 32 by 32 black square, inclusive on both sides, centred inside a white
            // border 16 pixels wide.
            int size = 64;

            Texture2D texture = new Texture2D(size, size);



            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool isSquare =
                        x >= (size - 32) / 2 && x <= (size - 32) / 2 + 32 - 1 &&
                        y >= (size - 32) / 2 && y <= (size - 32) / 2 + 32 - 1;

                    if (isSquare)
                    {
                        
                        texture.SetPixel(x, y, Color.black);
                    }
                    else
                    {
                       
                        texture.SetPixel(x, y, Color.white);
                    }
                }
            }
            // Apply uploads the SetPixel changes; without it they do not reach the GPU texture the
            // sprite draws from.
            texture.Apply();

            
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f)
            );




                //创建tabs内部阵营
                Faction firstFaction = SLMATool.CreateFaction("King", null, sprite, 6666);
                //创建tabs内部单位
                UnitBlueprint firstUnit = SLMATool.CreateUnit("king", null, firstFaction, sprite);

                // The faction and the unit both use the generated sprite, and the unit's name king
                // is the string the HealthHandler patches compare against. SDic is a nested
                // dictionary keyed first by category and then by name; the Humanoid base is added
                // to SLMA's pool under the key Model.
                SLMA.UPool.MyPool.AddObject("Model", (GameObject)((Dictionary<string, Dictionary<string, object>>)SLMALoader.SDic)["bases"]["Humanoid"], true, HideFlags.DontSave, null, 99, true);

                // 殊死一搏
                GameObject gauntlet = (GameObject)((Dictionary<string, Dictionary<string, object>>)SLMALoader.SDic)["weapons"]["Gauntlet"];
                // Kill is added to the Gauntlet object stored in SLMA's dictionary itself, so
                // every unit using that entry carries the component. The left weapon below reads
                // the same entry and is therefore the same object.
                gauntlet.AddComponent<Kill>();

                firstUnit.health = 8000f;
                firstUnit.RightWeapon = gauntlet;
                firstUnit.LeftWeapon = (GameObject)((Dictionary<string, Dictionary<string, object>>)SLMALoader.SDic)["weapons"]["Gauntlet"];
                firstUnit.holdinigWithTwoHands = false;
                
                // These multipliers are written straight onto the blueprint. The movement list
                // holds a single default KeepPreferredDistance, and no child objects are spawned.
                firstUnit.damageMultiplier = 1e+14f;
                firstUnit.healthMultiplier = 1f;
                firstUnit.minSizeRandom = 1f;
                firstUnit.maxSizeRandom = 1f;
                firstUnit.sizeMultiplier = 1f;
                firstUnit.movementSpeedMuiltiplier = 7.5f;
                firstUnit.attackSpeedMultiplier = 999f;
                firstUnit.MovementComponents = new List<Landfall.TABS.AI.Components.Modifiers.IMovementComponent>
                {
                    default(Landfall.TABS.AI.Components.Modifiers.KeepPreferredDistance)
                };
                firstUnit.objectsToSpawnAsChildren = new GameObject[0];
                // Sets the unit's cost through SLMA.
                SLMATool.UnitCost(firstUnit, 9999999);
            
        }

        /// <summary>
        /// Combined ahead of GOSLMA.EditWeapons in ModCore and called through that delegate.
        /// </summary>
        public static void EditWeapons(GameObject weapon, Landfall.TABS.Team team, Landfall.TABS.Unit unit, MeleeWeapon melee, RangeWeapon range, LandfallContentDatabase db)
        {

        }
    }
}
