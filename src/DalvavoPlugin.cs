/*
 * Entry point of the Dalvavo plugin for Valheim under BepInEx. Awake binds every feature's config
 * section, adds three components when the game has graphics, applies the Harmony patches and
 * records the config file's write time. Update runs each frame and does four jobs in order: it
 * polls the config file, resets per-world state when the WorldGenerator instance changes, and
 * moves the currents around the local player or the test kit's lab eye. Then, on the server only
 * and ten seconds after a world appears, it runs the server ticks and consumes the one-shot
 * WorldGenCommand. SeedPatch swaps the seed of newly created worlds for a configured one.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dalvavo
{
    /// <summary>
    /// Soft dependencies only order loading: when either river add-on is installed, BepInEx loads
    /// it before Dalvavo, and Dalvavo still loads without them.
    /// </summary>
    [BepInPlugin(PluginGuid, "Dalvavo", PluginVersion)]
    [BepInDependency("dev.gurebu.riverheim.stable", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bogey.riversandlakes", BepInDependency.DependencyFlags.SoftDependency)]
    public class DalvavoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The id is also the Harmony id below and names BepInEx's config file
        /// (solletec.dalvavo.cfg), so changing it starts a fresh config and a separate set of
        /// patches.
        /// </summary>
        public const string PluginGuid = "solletec.dalvavo";
        /// <summary>
        /// Appears in the BepInPlugin attribute and in the "loaded" line Awake writes to the log.
        /// </summary>
        public const string PluginVersion = "0.1.6";

        // Screening for a new world. Runs on the game that hosts the
        // world, when it loads one: counts how many zones could hold each
        // key location under the game's placement rules, which alt biomes
        // it got, and how walkable the land is there. Writes a JSON report
        // and a summary to the log. Off for play.
        private ConfigEntry<bool> locationCheck;

        // A command for the game that hosts the world, run once when the
        // config file is saved.
        private ConfigEntry<string> worldGenCommand;

        // For server admins: every new world gets this Valheim seed instead
        // of a random one (dedicated servers can't be given one otherwise).
        private static ConfigEntry<string> newWorldSeed;

        /// <summary>
        /// The WorldGenerator seen last frame; null while no world or no ZNet. A change of
        /// reference is how Update notices that a world was left or a new one loaded.
        /// </summary>
        private WorldGenerator worldSeen;
        /// <summary>
        /// False until the server has had its world for ten seconds; Forget sets it back so each
        /// hosted world gets its own wait and its own location check.
        /// </summary>
        private bool worldReady;
        private float readyAt = -1f; // realtime when the world looked ready; -1 while unnoticed
        /// <summary>
        /// Realtime of the next config file check; it starts at 0, so the first Update checks at
        /// once.
        /// </summary>
        private float nextConfigCheck;
        /// <summary>
        /// Throttles CurrentField.Want and WatchTerrain to one call every 0.5 s of realtime.
        /// </summary>
        private float nextWant;
        /// <summary>
        /// After a failed CurrentField.Start, no retry before this realtime; Forget zeroes it so a
        /// new world tries straight away.
        /// </summary>
        private float nextFieldTry;
        /// <summary>
        /// Last write time of the config file that counts as already handled; PollConfig compares
        /// against it, and it is re-read after the plugin's own writes so they don't look like
        /// edits.
        /// </summary>
        private System.DateTime configStamp;

        // Server add-ons' hook for commands Dalvavo doesn't know; true when one took the command.
        internal static System.Func<string, bool> ServerCommand;

        /// <summary>
        /// Unity calls Awake on its main thread, so the id stored in Status.MainThread is that
        /// thread's. ConfigSync gets the config before any feature binds its entries.
        /// </summary>
        private void Awake()
        {
            Status.MainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            ConfigSync.Init(Config);
            CurrentField.Bind(Config);
            Inflows.Bind(Config);
            Obstacles.Bind(Config);
            Stage.Bind(Config);
            RiverSounds.Bind(Config);
            RiverMist.Bind(Config);
            Driftwood.Bind(Config);
            Shoals.Bind(Config);
            CurrentPush.Bind(Config);
            SwimEffort.Bind(Config);
            Wading.Bind(Config);
            Strid.Bind(Config);
            FlowFlecks.Bind(Config);
            FlowOverlay.Bind(Config);
            Rocks.Bind(Config);
            Whirlpools.Bind(Config);
            TideLevels.Bind(Config);
            RiverLevels.Bind(Config);
            TideTime.Bind(Config);
            OpenWater.Bind(Config);
            Atlas.Bind(Config);
            TideClock.Bind(Config);
            BoatSpeed.Bind(Config);
            StandingRuins.Bind(Config);
            Diagnostics.Bind(Config);
            CreatureWater.Bind(Config);
            WaveDrift.Bind(Config);
            BoatYaw.Bind(Config);
            LogDrift.Bind(Config);
            BoatAnchor.Bind(Config);
            Breakwaters.Bind(Config);
            Cofferdams.Bind(Config);
            WaterMask.Bind(Config);
            Dams.Bind(Config);
            WaterCeiling.Bind(Config);
            DragUnder.Bind(Config);
            LogDrive.Bind(Config);
            KeptPools.Bind(Config);
            BuiltSurfaces.Bind(Config);
            // Read only once per hosted world, at the moment Update marks the world ready, so
            // turning it on later in a session has no effect until the next world loads.
            locationCheck = Config.Bind(
                "Diagnostics", "LocationCheck", false,
                "For screening a new world, on the game that hosts it (a dedicated server, or a game hosting its own world): " +
                "when the world loads, check in the background how many zones could hold each key location (boss altars, traders, the start) under " +
                "the game's own placement rules, which alt biomes it got, and how walkable its land is (3000 sample walks). It goes " +
                "over every zone of the world, so it keeps a CPU core busy for a while. Writes Dalvavo-locations-<world>.json next " +
                "to this file and a summary to Dalvavo-stream.txt. Leave off for play.");
            // Defaults to empty. Update acts on it only in the frame whose poll found the file
            // changed, and only on the server once the world is ready; then it blanks the entry.
            worldGenCommand = Config.Bind(
                "Diagnostics", "WorldGenCommand", "",
                "On the game that hosts the world (made for the dedicated server, which has no console): " +
                "\"survey\" to report how fast the rivers, sea and tides run; " +
                "\"flowmap\" to write Dalvavo-flowmap.json for the flow-map viewer; " +
                "\"atlas\" (\"atlas stop\") for the seed atlas on this machine (see [Atlas]; its key is in Dalvavo-atlas-key.txt while it runs); " +
                "\"rocks ...\" for sinks and springs (see [Rocks]); \"driftwood remove\", \"fish remove\"; " +
                "\"damflood x z height\" for the pool a straight dam across the river nearest (x, z), height m over its ordinary level, would hold back " +
                "(\"damflood x z height gap sill [from [soffit]]\": and that dam breached, gap m of it down to sill, " +
                "from the pool at from or its steady spill (from \"spill\"), with the surge it sends down the river; " +
                "with a soffit, the breach a hole up to there under the wall still standing over it), \"damtest\" for the dams' self-test, " +
                "\"pooltest\" for the kept pools' and \"spilltest\" for the dams' ponds as bodies at their walls " +
                "(each to Dalvavo-stream.txt); \"ownwater\" for the kept pools' and dams' ponds' bodies (dalvavo ownwater test); " +
                "\"perf\" for what Dalvavo costs here (dalvavo perf's lines); " +
                "\"lookbench x z [n] [cold] [verify]\" to time the server's look round (x, z) as if a player stood there, n times " +
                "(cold: nothing it keeps; verify: what it keeps against fresh, bit for bit); " +
                "\"basinbench [x z [r]]\" to time GetHeight, the 16 m pre-pass over the world, and a 4 m pass and plain flood over the " +
                "square r m each way round (x, z) (a lab measure of what a world basin map would cost; it keeps nothing); " +
                "\"screens\" for every piece's screen verdict (Dalvavo-screens.txt), \"drivetest [x z [minutes]]\" for the log drive's " +
                "self-test or its walk from (x, z), \"drivespawn x z n [items]\" for n logs (or wood) in the river there; " +
                "\"scenedump x z [radius]\" for the ground, pieces and records round (x, z) to BepInEx/config/Dalvavo-scenes (notes/scenedump.md); " +
                "\"scenario name [x z] [every s] [radius r] [keep]\" for a lab scenario: the test kit's steps on a timer round (x, z) and a " +
                "scene dump every s into one folder for the water CI's replay (\"scenario list\", \"scenario stop\", \"scenario resume name\"; " +
                "notes/scenedump.md, section 7); " +
                "\"flume configsync|latejoin|state\" for the lab's torture test's checks (notes/testkit.md, section 16); " +
                "\"kit torture x z [keep] [minutes]\" for the test kit's performance torture round (x, z) with nobody there (dams, kept pools, logs and breaches, perf readings every 30 s and a " +
                "summary; \"kit clear x z [radius] [ground]\", \"kit stop\"). Other commands go to server add-ons, if any. Runs once when the file is saved, then clears itself.");
            // Static because SeedPatch's static Prefix reads it. An empty or all-whitespace value
            // leaves seeding to the game.
            newWorldSeed = Config.Bind(
                "World", "NewWorldSeed", "",
                "A helper for server admins (Valheim's dedicated server can't be given a seed): every new world this " +
                "game creates, server or not, gets this seed (as Valheim shows it, e.g. pLDaB3MAS5) instead of a random one. " +
                "Leave blank for normal play.");
            // In batch mode, as a dedicated server runs, these three components are never added to
            // the plugin's GameObject.
            if (!Application.isBatchMode)
            {
                gameObject.AddComponent<FlowFlecks>();
                gameObject.AddComponent<RiverMist>();
                gameObject.AddComponent<FlowOverlay>();
            }
            // The Harmony id is the plugin GUID, so these patches are grouped under the same id
            // that names the config file.
            Harmony harmony = new Harmony(PluginGuid);
            CreatureWater.Patch(harmony);
            RiverSources.Patch(harmony);
            harmony.PatchAll(typeof(CurrentPush));
            harmony.PatchAll(typeof(RiverLevels.Surface));
            harmony.PatchAll(typeof(BuiltSurfaces.OwnVolumeSurface));
            harmony.PatchAll(typeof(BuiltSurfaces.WallPieces));
            harmony.PatchAll(typeof(DamsServer.Made));
            harmony.PatchAll(typeof(TideLevels.NotBelowTheSea));
            harmony.PatchAll(typeof(Breakwaters.Started));
            harmony.PatchAll(typeof(CurrentPush.RaftVehicles));
            harmony.PatchAll(typeof(SwimEffort));
            harmony.PatchAll(typeof(Wading));
            harmony.PatchAll(typeof(Strid));
            harmony.PatchAll(typeof(DragUnder));
            harmony.PatchAll(typeof(LogDrive.Despawn));
            harmony.PatchAll(typeof(WaveDrift));
            harmony.PatchAll(typeof(BoatYaw));
            harmony.PatchAll(typeof(LogDrift));
            harmony.PatchAll(typeof(BoatAnchor));
            harmony.PatchAll(typeof(SeedPatch));
            harmony.PatchAll(typeof(Rocks.Unbreakable));
            harmony.PatchAll(typeof(Sinks.Loads));
            harmony.PatchAll(typeof(TestKit.HoldPlace));
            harmony.PatchAll(typeof(TestKit.Registered));
            harmony.PatchAll(typeof(Sinks.Unloads));
            harmony.PatchAll(typeof(StandingRuins));
            harmony.PatchAll(typeof(Commands.Register));
            harmony.PatchAll(typeof(OpenWater.Freezing));
            harmony.PatchAll(typeof(ConfigSync.Listen));
            harmony.PatchAll(typeof(ConfigSync.Send));
            harmony.PatchAll(typeof(TestRain.Listen));
            // A failure to patch the save is caught and logged rather than let out of Awake, so
            // the rest of the plugin still loads. The message states what is lost without it.
            try
            {
                harmony.PatchAll(typeof(KeptPoolsServer.Saved));
            }
            catch (System.Exception e)
            {
                Status.Write("couldn't hook the world's save (" + e.GetBaseException().Message +
                    "): kept pools aren't written to their file, and after a restart are found again at the water as drawn");
            }
            try
            {
                harmony.PatchAll(typeof(DamsServer.Saved));
            }
            catch (System.Exception e)
            {
                Status.Write("couldn't hook the world's save for the dams (" + e.GetBaseException().Message +
                    "): their file is written only a while after a record changes");
            }
            // Taking the stamp now means the first poll does not treat the file as it was loaded
            // as an edit, and it does not run a stale command.
            configStamp = System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            Status.Write("Dalvavo " + PluginVersion + " loaded");
        }

        [HarmonyPatch(typeof(World), "GenerateSeed")]
        private static class SeedPatch
        {
            /// <summary>
            /// A Harmony prefix returning false skips World.GenerateSeed, and the value written to
            /// __result becomes its return value. For example, " pLDaB3MAS5 " is trimmed and
            /// returned as "pLDaB3MAS5". A blank setting returns true, so the game makes its own
            /// random seed.
            /// </summary>
            private static bool Prefix(ref string __result)
            {
                string configured = newWorldSeed.Value.Trim();
                if (configured.Length == 0) return true;
                __result = configured;
                Status.Write("new world gets seed " + configured + " ([World] NewWorldSeed)");
                return false;
            }
        }

        /// <summary>
        /// Ordering inside a frame matters. The config poll and the world-change check come before
        /// any early return, so they happen even with no world loaded. Everything after the null
        /// checks needs ZNet, ZoneSystem and WorldGenerator. Everything after IsServer runs only on
        /// the game hosting the world.
        /// </summary>
        private void Update()
        {
            // Perf.Frame is called outside the timed block, then the whole body is measured by
            // Perf.Update and watched by Perf.SlowWatch, both disposed when the block ends, early
            // returns included.
            Perf.Frame();
            using (Perf.Timed timed = Perf.Update.Time())
            using (Perf.SlowWatch slow = Perf.Watch())
            {
                // Realtime since startup rather than Time.time, so the 2 s, 10 s and 0.5 s timers
                // keep running whatever the game's time scale.
                float now = Time.realtimeSinceStartup;
                // True only in the single frame whose poll saw a new file stamp. Both the
                // broadcast and the command at the end of Update depend on this one frame.
                bool configChanged = PollConfig(now);
                WorldGenerator worldNow = ZNet.instance != null ? WorldGenerator.instance : null;
                // Forget is skipped when the previous value was null, so the first world after
                // startup or after the menu doesn't trigger a reset. Leaving a world (worldNow
                // null) does trigger one.
                if (worldNow != worldSeen)
                {
                    if (worldSeen != null) Forget();
                    worldSeen = worldNow;
                }
                ConfigSync.Check();
                ConfigSync.Tick(now);
                Atlas.Pump();
                Dalvavo.Api.DalvavoApi.Tick(now);
                // Up to here, the work also runs in the main menu. From here on, a loaded world is
                // required.
                if (ZNet.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null) return;
                // A player in the game takes priority. On a dedicated server with no local player,
                // the test kit's LabEye, when set, stands in, and any exception from that path
                // goes to TestKit.LabWaterFailed instead of out of Update.
                if (Player.m_localPlayer != null) UpdateCurrents(now, Player.m_localPlayer.transform.position);
                else if (TestKit.LabEye is Vector3 eye) try { UpdateCurrents(now, eye); } catch (System.Exception e) { TestKit.LabWaterFailed(e); } // no player (the dedicated server): aim left by the test kit
                Commands.Flush();
                Perf.Lap(Perf.Part.Start);
                TestKit.Update(now);
                Perf.Lap(Perf.Part.Kit);
                // Clients stop here; everything below is for the game hosting the world.
                if (!ZNet.instance.IsServer()) return;
                // Only the server sends the reloaded config on, and only in the frame the change
                // was noticed.
                if (configChanged) ConfigSync.Broadcast();
                // Example: the world is first noticed at realtime 100.0, so readyAt becomes 110.0.
                // Every server frame before 110.0 returns here, and the first frame at or after it
                // sets worldReady. From then on this block is skipped until Forget resets it.
                if (!worldReady)
                {
                    // Ten seconds after the world first shows up.
                    if (readyAt < 0f) readyAt = now + 10f;
                    if (now < readyAt) return;
                    worldReady = true;
                    // Run once per hosted world.
                    if (locationCheck.Value) LocationCheck.Start();
                }
                Rocks.Finish();
                Rain.ServerWatch(now);
                Driftwood.Update(now, RiverSources.Current);
                Shoals.Update(now, RiverSources.Current);
                Perf.Lap(Perf.Part.Places);
                Cofferdams.ServerUpdate(now);
                Perf.Lap(Perf.Part.Look);
                DamsServer.Tick();
                Perf.Lap(Perf.Part.Survey);
                LogDrive.ServerUpdate(now);
                Perf.Lap(Perf.Part.Drive);
                // Trimmed, so a value of spaces counts as no command.
                string command = worldGenCommand.Value.Trim();
                if (!configChanged || command.Length == 0) return;
                worldGenCommand.Value = ""; // consumed: a command runs once, not every 2 s
                configStamp = System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath); // and this write isn't an edit
                // Commands are matched in this order, case-insensitively, and the first match
                // wins. Each Substring drops exactly its keyword's length, so "rocks clear" hands
                // "clear" on. Only rocks, fish and driftwood get their rest lower-cased. Because
                // "kit" is a plain prefix test, any command starting with those letters that
                // missed the earlier checks goes to TestKit.Lab.
                if (command.StartsWith("rocks", System.StringComparison.OrdinalIgnoreCase))
                    Rocks.Command(command.Substring(5).Trim().ToLowerInvariant(), RiverSources.Current());
                else if (command.StartsWith("fish", System.StringComparison.OrdinalIgnoreCase))
                    Shoals.Command(command.Substring(4).Trim().ToLowerInvariant());
                else if (command.StartsWith("driftwood", System.StringComparison.OrdinalIgnoreCase))
                    Driftwood.Command(command.Substring(9).Trim().ToLowerInvariant());
                else if (command.StartsWith("damflood", System.StringComparison.OrdinalIgnoreCase))
                    DamsServer.LabFlood(command.Substring(8).Trim()); // x z height
                else if (command.StartsWith("datumcheck", System.StringComparison.OrdinalIgnoreCase))
                    DamsServer.LabDatum(command.Substring(10).Trim());
                else if (command.Equals("damtest", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(Dams.SelfTest());
                else if (command.Equals("pooltest", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(KeptPools.SelfTest());
                else if (command.Equals("selftest", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(Diagnostics.SelfTest(new Vector3(1340f, 30f, -235f)));
                else if (command.Equals("spilltest", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(BuiltSurfaces.SpillTest());
                else if (command.Equals("ownwater", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(BuiltSurfaces.Test(Vector3.zero));
                else if (command.Equals("screens", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(Screens.Dump()); // every piece's screen verdict, listed
                else if (command.StartsWith("drivetest", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(DriveTest(command.Substring(9))); // the log drive's self-test, or a walk at (x, z)
                else if (command.StartsWith("drivespawn", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(DriveSpawn(command.Substring(10))); // logs in the river for the same walks
                else if (command.Equals("perf", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(Diagnostics.Perf()); // what Dalvavo costs here
                else if (command.StartsWith("lookbench", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(LookBench(command.Substring(9))); // the server's look round as if a player stood there, timed
                else if (command.StartsWith("basinbench", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(BasinBench.Command(command.Substring(10)));
                else if (command.StartsWith("scenedump", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(SceneDump.Lab(command.Substring(9))); // snapshot of the ground, pieces and records round (x, z)
                else if (command.StartsWith("scenario", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(TestKit.Scenario(command.Substring(8)));
                else if (command.StartsWith("flume", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(Flume.Command(command.Substring(5))); // the lab's torture test's checks
                else if (command.StartsWith("kit", System.StringComparison.OrdinalIgnoreCase))
                    Status.Write(TestKit.Lab(command.Substring(3))); // the test kit's lab
                else if (command.Equals("survey", System.StringComparison.OrdinalIgnoreCase))
                    CurrentField.Survey(RiverSources.Current(), ZoneSystem.instance.m_waterLevel);
                else if (command.StartsWith("flowmap", System.StringComparison.OrdinalIgnoreCase))
                {
                    // The optional polar star is used only when exactly two numbers follow, parsed
                    // in the invariant culture. For example, "flowmap 120.5 -80" gives (120.5,
                    // -80). Any other arguments, or none, leave it null.
                    string[] args = command.Substring(7).Split(new char[] { ' ' },
                        System.StringSplitOptions.RemoveEmptyEntries);
                    Vector2? polarStar = null;
                    if (args.Length == 2
                        && float.TryParse(args[0], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float px)
                        && float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float pz))
                        polarStar = new Vector2(px, pz);
                    CurrentField.ExportFlowMap(RiverSources.Current(), ZoneSystem.instance.m_waterLevel,
                        polarStar: polarStar);
                }
                else if (command.StartsWith("atlas", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Explicit commands only: "atlas" starts this world, "atlas stop" stops (see [Atlas]).
                    if (command.EndsWith("stop", System.StringComparison.OrdinalIgnoreCase))
                        Atlas.Stop("the server's \"atlas stop\" command");
                    else
                    {
                        // A failing start is caught and written to the log, so the exception
                        // doesn't leave Update and the rest of the frame carries on next time.
                        try { Status.Write(Atlas.Start()); }
                        catch (System.Exception e) { Status.Write("atlas: couldn't start (" + e.GetBaseException().Message + ")"); }
                    }
                }
                else
                {
                    // Server add-ons get a command only after all of Dalvavo's own have failed to
                    // match; with no hook, or a hook returning false, the command is reported as
                    // unknown.
                    if (ServerCommand == null || !ServerCommand(command))
                        Status.Write("server command '" + command + "': not one of Dalvavo's");
                }
            }
        }

        // lookbench x z [n] [cold] [verify]: the server's look round (x, z) as if a player stood there, n times, timed.
        private static string LookBench(string args)
        {
            // Parses "x z [n] [cold] [verify]" in the invariant culture. NaN coordinates are
            // refused along with unparsable ones, and either way the usage line comes back instead
            // of a bench run.
            string[] parts = args.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            if (parts.Length < 2 || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out float x) ||
                !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out float z) || float.IsNaN(x) || float.IsNaN(z))
                return "lookbench x z [n] [cold] [verify]: the server's look round (x, z) as if a player stood there, n times (10 if not given)";
            // Options after x and z can come in any order. A repeated count keeps the last value,
            // and anything not recognised stops the parse with an error string.
            int n = 10; bool cold = false; bool verify = false;
            for (int i = 2; i < parts.Length; i++)
            {
                if (parts[i].Equals("cold", System.StringComparison.OrdinalIgnoreCase)) cold = true;
                else if (parts[i].Equals("verify", System.StringComparison.OrdinalIgnoreCase)) verify = true;
                else if (int.TryParse(parts[i], System.Globalization.NumberStyles.Integer, inv, out int count) && count > 0) n = System.Math.Min(count, 200);
                else return "lookbench: '" + parts[i] + "' isn't a count, cold or verify";
            }
            return Cofferdams.Bench(x, z, n, cold, verify);
        }

        // "drivetest" on its own runs the log drive's self-test; with "x z [minutes]" its walk from (x, z).
        private static string DriveTest(string args)
        {
            // An empty argument list (plain "drivetest") runs the self-test; with one coordinate
            // only, the usage text is returned.
            string[] parts = args.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return LogDrive.SelfTest();
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            if (parts.Length < 2 || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out float x) ||
                !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out float z))
                return "drivetest [x z [minutes]]: the log drive's self-test, or its walk from (x, z) for that long (60 min if not given)";
            // A missing, unparsable or non-positive third value falls back to 60 minutes. For
            // example, "drivetest 10 20 -5" walks from (10, 20) for 60.
            float minutes = parts.Length > 2 && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, inv, out float asked) && asked > 0f ? asked : 60f;
            return LogDrive.Course(x, z, minutes);
        }

        // drivespawn x z n [items]: n logs (default FirTree_log) made in the river at the point nearest (x, z), for the log drive's walks
        private static string DriveSpawn(string args)
        {
            // Needs x, z and a positive whole count; anything less returns the usage text.
            string[] parts = args.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            if (parts.Length < 3 || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out float x) ||
                !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out float z) ||
                !int.TryParse(parts[2], System.Globalization.NumberStyles.Integer, inv, out int n) || n <= 0)
                return "drivespawn x z n [items]: n logs (FirTree_log; with items, Wood) made in the river by (x, z), for the log drive";
            // The count is capped at 2000. Any fourth word starting with "item" (e.g. "items")
            // switches on the items option; anything else leaves it off.
            return LogDrive.Spawn(x, z, System.Math.Min(n, 2000), parts.Length > 3 && parts[3].StartsWith("item", System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Quitting and the component's destruction both stop the atlas and flush Status, so the
        /// log is written out whichever of the two Unity delivers.
        /// </summary>
        private void OnApplicationQuit()
        {
            Atlas.Stop("the game is closing");
            Status.Flush();
        }
        private void OnDestroy()
        {
            Atlas.Stop("the game is closing");
            Status.Flush();
        }

        // The world we had is gone: forget what it left us.
        private void Forget()
        {
            CurrentField.Stop();
            TideLevels.Reset();
            Breakwaters.Reset();
            Stage.Reset();
            Rain.Reset();
            TestRain.Reset();
            Cofferdams.Reset();
            LogDrive.Reset();
            WaterNet.Reset();
            OpenWater.Reset();
            RlSeam.Reset();
            DamMarks.Reset();
            Commands.Reset();
            TestKit.Reset();
            Diagnostics.Reset();
            Atlas.Forget();
            worldReady = false;
            readyAt = -1f;
            nextFieldTry = 0f;
        }

        /// <summary>
        /// Looks at the file's last write time at most every 2 s of realtime. When the stamp
        /// differs from the one held, BepInEx reloads the file, ConfigSync is told, and true is
        /// returned once for that change. Example: a save at realtime 30.5 with the last check at
        /// 30.0 is picked up by the check at 32.0.
        /// </summary>
        private bool PollConfig(float now)
        {
            // Nothing is read between checks, so the file system is touched no more than once per
            // 2 s.
            if (now < nextConfigCheck) return false;
            nextConfigCheck = now + 2f;
            System.DateTime stamp = System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            if (stamp == configStamp) return false;
            Config.Reload();
            ConfigSync.Reloaded();
            configStamp = stamp;
            return true;
        }

        /// <summary>
        /// Keeps the current field and its tide inputs up to date around one point: the local
        /// player, or the test kit's eye on a server. It is called every frame, with only the Want
        /// and terrain calls throttled.
        /// </summary>
        private void UpdateCurrents(float now, Vector3 at)
        {
            using (Perf.Timed timed = Perf.Currents.Time())
            {
                // CurrentField.For is false while no field has been built for this WorldGenerator.
                // Start is then retried each frame until it succeeds, except for the 10 s pause
                // after a failure.
                if (!CurrentField.For(WorldGenerator.instance) && now >= nextFieldTry)
                {
                    try
                    {
                        CurrentField.Start(RiverSources.Current(),
                            ZoneSystem.instance.m_waterLevel);
                    }
                    catch (System.Exception e)
                    {
                        // The rivers couldn't be read; say so and stop for a while.
                        nextFieldTry = now + 10f;
                        Status.Write("currents: the rivers aren't readable yet (" + e.Message + "); trying again in 10 s");
                    }
                }
                // The field's clock is game time (Time.time), unlike the realtime now passed to
                // the other updates.
                CurrentField.Clock = Time.time;
                // The ocean tide: angle and strength, unless a command holds them.
                double tideDays = TideTime.Days;
                // A held value from Commands is any non-NaN number; NaN means no hold, and the
                // tide time supplies the value instead. The same rule applies to strength below.
                float tideAngle = !float.IsNaN(Commands.TideHold) ? Commands.TideHold : TideTime.Angle(tideDays);
                CurrentField.TideAngle = tideAngle;
                float tideStrength = !float.IsNaN(Commands.StrengthHold) ? Commands.StrengthHold : TideTime.Strength(tideDays);
                CurrentField.TideStrength = tideStrength;
                // The phase is the sine of the angle: an angle of 0 gives 0 and an angle of π/2
                // gives 1.
                CurrentField.TidePhase = Mathf.Sin(CurrentField.TideAngle);
                Perf.Lap(Perf.Part.Start);
                TideLevels.Update(now);
                Perf.Lap(Perf.Part.Sheets);
                Breakwaters.Update(now);
                Perf.Lap(Perf.Part.Breakwaters);
                LakeWind.Refresh(now);
                Inflows.Refresh(now);
                Obstacles.Refresh(now);
                Stage.Update(now);
                Perf.Lap(Perf.Part.Field);
                // These updates run only when the game has graphics; a batch-mode server computes
                // the field and tide above but skips them.
                if (!Application.isBatchMode)
                {
                    TideClock.Update(now);
                    BoatSpeed.Update(now);
                    OpenWater.Update(now);
                    Perf.Lap(Perf.Part.Clock);
                    BuiltSurfaces.Frame();
                    Perf.Lap(Perf.Part.Bodies);
                    RlSeam.Update(now);
                    Perf.Lap(Perf.Part.Seams);
                    DamMarks.Update(now);
                    Perf.Lap(Perf.Part.Marks);
                }
                // Every 0.5 s of realtime, the field is asked for the 160 m around the point and
                // told to watch the terrain there. Between those calls the values already set
                // above are used.
                if (now >= nextWant)
                {
                    nextWant = now + 0.5f;
                    CurrentField.Want(at, 160f);
                    CurrentField.WatchTerrain(at, 160f); // the terrain push (see [CurrentPush])
                    Perf.Lap(Perf.Part.Want);
                }
            }
        }
    }
}
