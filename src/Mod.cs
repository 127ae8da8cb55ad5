/*
 * Entry point that the mod loader calls into, running the mod's systems each frame and each
 * physics step. OnInitializeMelon sets up logging, error hooks, settings, the settings menu and
 * two GloveHand instances, and clears all state on every level load. OnUpdate and OnFixedUpdate
 * wrap each group of systems in its own try block. A failure in one group therefore clears only
 * that group and logs the error. The rest of the tick still runs. At most five errors are written
 * to the log.
 */
using MelonLoader;
using UnityEngine;
using BoneLib;
using Hand = Il2CppSLZ.Marrow.Hand;

// How MelonLoader finds the mod, and the game it is for.
[assembly: MelonInfo(typeof(GravityGloves.Mod), "Gravity Gloves", "1.0.0", "Unknown")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace GravityGloves
{
    public class Mod : MelonMod
    {
        /// <summary>
        /// The counter is only ever incremented, so once five errors have been logged, later ones
        /// are dropped for the rest of the session.
        /// </summary>
        private const int MaxLoggedErrors = 5;
        private int _loggedErrors;

        /// <summary>
        /// Assigned in OnInitializeMelon, so static callers that log must run after it.
        /// </summary>
        internal static MelonLogger.Instance Log { get; private set; }

        // Only compiled in when the TESTLOG symbol is defined.
        [System.Diagnostics.Conditional("TESTLOG")]
        internal static void Trace(string message) => Log.Msg(message);
        [System.Diagnostics.Conditional("TESTLOG")]
        internal static void TraceWarning(string message) => Log.Warning(message);

        /// <summary>
        /// Starts empty, so OnUpdate and BlocksForcePull loop over nothing if they run before
        /// initialization.
        /// </summary>
        private static GloveHand[] _gloves = System.Array.Empty<GloveHand>();

        public override void OnInitializeMelon()
        {
            // Log is set before any other setup, so anything later in initialization that logs
            // through Mod.Log finds it assigned.
            Log = LoggerInstance;
            GameErrors.Hook();
            Settings.Init();
            SettingsMenu.Create();
            // Slot 0 gets GloveHand(false) and slot 1 gets GloveHand(true); the array is replaced,
            // not added to.
            _gloves = new[] { new GloveHand(false), new GloveHand(true) };

            // The level argument is ignored; every load resets all cached state through ResetAll.
            Hooking.OnLevelLoaded += _ => ResetAll();
        }

        public override void OnUpdate()
        {
            try { WristPockets.Update(); } catch (System.Exception e) { LogError(e); }
            foreach (GloveHand glove in _gloves)
            {
                // A glove that throws is reset and logged, and the loop still updates the other
                // glove.
                try { glove.Update(); }
                catch (System.Exception e) { glove.Reset(); LogError(e); }
            }
            // If GloveRecordings.Load throws, SpawnGunScreen.Update is skipped for that frame.
            try
            {
                GloveRecordings.Load();
                SpawnGunScreen.Update();
            }
            catch (System.Exception e) { LogError(e); }
            try
            {
                FlightSounds.Update();
                Transform head = Player.Head;
                // When Player.Head is null, Sparks is given the world origin instead.
                Sparks.Update(head != null ? head.position : Vector3.zero);
            }
            catch (System.Exception e)
            {
                // Both are cleared whichever of them threw, so each restarts from empty on the
                // next frame.
                FlightSounds.Clear();
                Sparks.Clear();
                LogError(e);
            }
        }

        public override void OnFixedUpdate()
        {
            // The three physics systems share one try block, so a throw in any of them clears all
            // three.
            try
            {
                Flights.FixedUpdate();
                GrabAssist.FixedUpdate();
                AmmoBatch.FixedUpdate();
            }
            catch (System.Exception e)
            {
                Flights.Clear();
                GrabAssist.Clear();
                AmmoBatch.Clear();
                LogError(e);
            }
            // PassThrough has its own block, so it keeps running when the systems above fail.
            try { PassThrough.FixedUpdate(); }
            catch (System.Exception e) { PassThrough.Clear(); LogError(e); }
        }

        internal static bool BlocksForcePull(Hand hand)
        {
            // The first system that claims the hand decides it; later checks are skipped.
            if (WristPockets.Blocks(hand)) return true;
            foreach (GloveHand glove in _gloves)
                if (glove.Blocks(hand)) return true;
            return false;
        }

        private static void ResetAll()
        {
            GameErrors.Summarize();
            foreach (GloveHand glove in _gloves) glove.Reset();
            Flights.Clear();
            GrabAssist.Clear();
            AmmoBatch.Clear();
            PassThrough.Clear();
            CullCheck.Clear();
            WristPockets.Clear();
            TargetCache.Clear();
            FlightSounds.Clear();
            Sparks.Clear();
            GlowMaterials.Reset();
        }

        private void LogError(System.Exception e)
        {
            // Post-increment compares the old count, so counts 0 to 4 log, which is five errors,
            // and the sixth and later are dropped.
            if (_loggedErrors++ < MaxLoggedErrors)
                Log.Error(e.ToString());
        }
    }
}
