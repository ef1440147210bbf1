/*
 * Plugin entry point that binds configuration, starts the hitch, stacker, belt, hang and rope
 * subsystems, applies Harmony patches and then drives the systems from Unity's frame and physics
 * callbacks. Awake runs in a fixed order: configuration, then subsystem initialisation, then
 * patching, then a load line with a short build id. Update handles developer keys, network ticks
 * and an interaction chain in which the first system that claims input makes the others yield.
 * FixedUpdate forwards the physics ticks. The static Instance and Logger are shared with the rest
 * of the program.
 */
using BepInEx;
using HarmonyLib;

using UniversalCartHitch.Belt;
using UniversalCartHitch.CartCam;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Debugging;
using UniversalCartHitch.Hanging;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Interaction;
using UniversalCartHitch.Networking;
using UniversalCartHitch.Stacking;
using UniversalCartHitch.Visuals;

using REPOLib.Modules;

using UnityEngine;

namespace UniversalCartHitch
{
    [BepInPlugin("Torvono.UniversalCartHitch", "Universal Cart Attachments", "1.0.0")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class UniversalCartHitch : BaseUnityPlugin
    {
        private ModLog _log;

        internal static UniversalCartHitch Instance { get; private set; }
        /// <summary>
        /// Reads Instance, so a log call before Awake assigns it would throw. The wrapper is built
        /// once from the BepInEx log source and then reused.
        /// </summary>
        internal static ModLog Logger => Instance._log ??= new(Instance.BaseLogger);
        private BepInEx.Logging.ManualLogSource BaseLogger => base.Logger;
        internal Harmony Harmony { get; set; }

        #region Load

        private void Awake()
        {
            // Assigned first because Logger and the code below reach the plugin through Instance.
            Instance = this;
            gameObject.transform.parent = null;
            // Detached from any parent and flagged HideAndDontSave, so the plugin object is hidden
            // from the hierarchy and not saved with a scene.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Bound before any initializer, since the subsystems and ModLog's verbose check read
            // these entries.
            PluginConfig.Bind(base.Config);

            HitchManager.Initialize();
            HitchVisualManager.Initialize();
            HitchNetwork.Initialize();

            StackerManager.Initialize();
            StackerVisuals.Initialize();
            StackNetwork.Initialize();

            BeltNetwork.Initialize();
            HangNetwork.Initialize();
            BeltRope.Initialize();

            Patch();

            // ModuleVersionId is a GUID that changes with each build. Its first eight hex
            // characters give a short id that players can compare to confirm they run the same
            // build.
            Logger.LogImportant(
                $"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded! "
                + $"Build id {typeof(UniversalCartHitch).Assembly.ManifestModule.ModuleVersionId.ToString().Substring(0, 8)} "
                + "(both players must show the same id).");
            CartCamVoiceMonitor.LogPatchStatus();
        }

        internal void Patch()
        {
            // One Harmony instance keyed by the plugin GUID is reused, so Unpatch removes exactly
            // the patches made here. PatchAll applies every patch class in this assembly.
            Harmony ??= new(Info.Metadata.GUID);
            Harmony.PatchAll();
        }

        internal void Unpatch()
        {
            Harmony?.UnpatchSelf();
        }

        #endregion Load

        private void Update()
        {
            if (PluginConfig.Dev)
            {
                DevKeys();
            }

            CartCamPrototype.Update();

            HitchNetwork.Tick();
            TickSystems();
        }

        #region Keys

        private static void DevKeys()
        {
            // Any binding set to KeyCode.None is disabled. This key fires even while a text field
            // is active, while the spawn keys below all check NoTextInputsActive first.
            if (PluginConfig.DebugLogKey.Value != KeyCode.None && Input.GetKeyDown(PluginConfig.DebugLogKey.Value))
            {
                DetectionDebugLogger.LogAll();
            }
            if (PluginConfig.StackerTestSpawnKey.Value != KeyCode.None && Input.GetKeyDown(PluginConfig.StackerTestSpawnKey.Value)
                                                                       && SemiFunc.NoTextInputsActive())
            {
                StackerItemRegistration.DebugSpawn();
            }
            if (PluginConfig.TestCubeSpawnKey.Value != KeyCode.None && Input.GetKeyDown(PluginConfig.TestCubeSpawnKey.Value)
                && SemiFunc.NoTextInputsActive())
            {
                TestCube.Spawn();
            }
            if (SemiFunc.NoTextInputsActive())
            {
                if (PluginConfig.TestLargeCartSpawnKey.Value != KeyCode.None
                    && Input.GetKeyDown(PluginConfig.TestLargeCartSpawnKey.Value))
                {
                    TestCartSpawner.SpawnLarge();
                }
                if (PluginConfig.TestPocketCartSpawnKey.Value != KeyCode.None
                    && Input.GetKeyDown(PluginConfig.TestPocketCartSpawnKey.Value))
                {
                    TestCartSpawner.SpawnPocket();
                }
            }
            if (PluginConfig.BeltTestSpawnKey.Value != KeyCode.None && Input.GetKeyDown(PluginConfig.BeltTestSpawnKey.Value)
                                                                    && SemiFunc.NoTextInputsActive())
            {
                BeltItemRegistration.DebugSpawn();
            }
            if (PluginConfig.KitSpawnKey.Value != KeyCode.None && Input.GetKeyDown(PluginConfig.KitSpawnKey.Value)
                                                               && SemiFunc.NoTextInputsActive())
            {
                CartCamItemRegistration.DebugSpawnKit();
            }
            if (PluginConfig.TestHuntsmanSpawnKey.Value != KeyCode.None && Input.GetKeyDown(PluginConfig.TestHuntsmanSpawnKey.Value)
                && SemiFunc.NoTextInputsActive())
            {
                TestHuntsmanSpawner.Spawn();
            }
        }

        #endregion Keys

        #region Systems

        private void TickSystems()
        {
            // Network ticks, head hanging and the prompt tick run before the managers and the
            // interaction chain, so each later step sees this frame's earlier results.
            StackNetwork.Tick();
            BeltNetwork.Tick();
            HangNetwork.Tick();
            CartCamNetwork.Tick();
            HeadHanging.Update();

            InteractionPrompt.Tick();

            StackerManager.Update();
            BeltManager.Update();
            BeltRope.UpdateResistance();

            CartCamInteraction.TickBodyCam();
            CartCamInteraction.TickPower();
            CartCamAudioMonitor.TickIsolationKey();

            // At most one interaction system takes input per frame, in the order stacker, belt,
            // cart cam. The first Update that returns true claims it, and the others get Yield
            // instead of Update. Only when none claims it does the hitch run, with the belt's
            // BeforeHitch and AfterHitch calls around it.
            if (StackerInteraction.Update())
            {
                HitchInteraction.Yield();
                BeltInteraction.Yield();
                CartCamInteraction.Yield();
            }
            else if (BeltInteraction.Update())
            {
                HitchInteraction.Yield();
                CartCamInteraction.Yield();
            }
            else if (CartCamInteraction.Update())
            {
                HitchInteraction.Yield();
                BeltInteraction.Yield();
            }
            else
            {
                BeltInteraction.BeforeHitch();
                HitchInteraction.Update();
                // The stacker and belt learn what the hitch selected or targeted this frame only
                // after HitchInteraction.Update has run.
                StackerInteraction.LateHint(HitchInteraction.HasSelection);
                BeltInteraction.AfterHitch(HitchInteraction.HasTarget || HitchInteraction.HasSelection);
            }
            CartCamInteraction.TickViewer();

            CartCamVanMonitor.Ensure();
            CartCamVanMonitor.TickPlaceKey();
            CartCamVanMonitor.Tick();
            CartCamVanView.Tick();

            // Prompts and the hold ring finish last, after every interaction and monitor step of
            // this frame.
            InteractionPrompt.LateTick();
            HoldProgressRing.LateTick();
        }

        private void FixedUpdate()
        {
            // Physics-rate ticks for the hitch, stacker, belt rope and head hanging run here, not
            // in Update.
            HitchManager.FixedTick();
            StackerManager.FixedTick();
            BeltRope.FixedTick();
            HeadHanging.FixedTick();
        }

        #endregion Systems
    }
}
