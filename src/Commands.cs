/*
 * Registers one `dalvavo` console command once the game's terminal starts, and sends each
 * subcommand to the class that handles it, printing the string it returns. One group of
 * subcommands works for anyone with a local player; the rest must pass Allowed (devcommands, or
 * admin as a client). Gate, work, drift and tide replies are built here. `atlas` is handled before
 * the player check. Lines from the background flow-map export wait in a concurrent queue until
 * Flush prints them on the main thread, and the tide holds sit in two static fields that Reset
 * clears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Dalvavo.Api;
using UnityEngine;

namespace Dalvavo
{
  /// Console commands for testing Dalvavo's water on a running world; `dalvavo` alone lists
  /// them. Past the first few (here, report, selftest, waterlevel, perf, overlay, seam,
  /// seamtest, weather, flood, drift, rain, cofferdam, dam, gate, pools, work, drive), they
  /// need devcommands, or admin rights on the server.
  internal static class Commands
  {
    /// <summary>
    /// Shown when there is no subcommand or no local player, and appended to the reply for an
    /// unknown subcommand.
    /// </summary>
    private const string Usage =
      "dalvavo here | report | selftest | waterlevel | perf | overlay | seam [on|off|show] | seamtest | weather | flood | cofferdam | dam [show|off] | gate [0..1|off] | pools | drive | work [reach] | drift [min] | rain [light|rain|thunder|off] | tide [flood|ebb|high|low|spring|neap|auto|-1..1] | races | map | waterstep [cm ...|off] | mask [on|off|far|show|plane] | ownwater [on|off|show|tint|test] | damtest | pooltest | spilltest | drivetest | screens | sheettest [spill|stream|breach|off|...] | kit [dam|breach|hole|gate|pool|logs|clear|torture|stop] | scenedump [radius] [server] | scenedump series <seconds> [every] [radius] | atlas [stop]";

    /// `dalvavo gate <0..1 | off>`: sets how far open the door you look at counts as a gate
    /// for Dalvavo (off: back to the door's own state). Only a door standing in a dam's wall
    /// is a gate.
    private static string Gate(string setting)
    {
      // NaN stands for "off": it is passed to SetGateOpening unchanged and picks the reply at the
      // end.
      float value = float.NaN;
      if (setting != "off")
      {
        // The invariant culture makes "0.5" parse in any locale. The negated comparisons also
        // reject a parsed NaN, because NaN fails both `>=` and `<=`; "1.5" fails only the upper
        // bound.
        if (!float.TryParse(setting, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out value)
            || !(value >= 0f) || !(value <= 1f))
        {
          return "dalvavo gate <0..1 | off>: the door you look at, that far open as a gate (off: as the door itself stands)";
        }
      }
      Player player = Player.m_localPlayer;
      // The hovered object may be a child of the built piece, so the ZNetView is looked up from
      // its parents.
      GameObject hover = player != null ? player.GetHoverObject() : null;
      ZNetView view = hover != null ? hover.GetComponentInParent<ZNetView>() : null;
      // The ward check only runs when the piece has a Door somewhere below it, inactive children
      // included, and it is made at the piece's own position.
      if (view != null && view.GetComponentInChildren<Door>(true) != null
          && !PrivateArea.CheckAccess(view.transform.position, 0f, true, false))
      {
        return "dalvavo gate: a ward keeps you from this door";
      }
      // A missing view and a refusal from the API get the same reply, because both mean there is
      // no gate to set.
      if (view == null || !DalvavoApi.SetGateOpening(view, value))
      {
        return "dalvavo gate: look at a door first (a door piece; only one standing in a dam's wall is a gate)";
      }
      return float.IsNaN(value)
        ? "gate: this door goes by its own state again (once two of the server's looks agree, 2-4 s)"
        : FormattableString.Invariant($"gate: this door set {value * 100f:0}% open for Dalvavo (the door itself stays as it is); the server takes it once two of its looks agree (2-4 s), and the water follows over 5 in-game minutes");
    }

    /// `dalvavo work [reach]`: the dam work (a gate, a spilling crest or a breach) within 10 m
    /// of the body, and the best drop within `reach` metres (30 by default).
    private static string Work(Vector3 at, string reach)
    {
      // A missing, unparsable, zero or negative reach falls back to 30 m: "abc" gives 30 and
      // "12.5" gives 12.5.
      float radius = reach != null
        && float.TryParse(reach, System.Globalization.NumberStyles.Float,
                          System.Globalization.CultureInfo.InvariantCulture, out float r) && r > 0f
        ? r : 30f;
      StringBuilder sb = new StringBuilder();
      if (DalvavoApi.Work(at, out WorkArgs work))
      {
        // The number is shown only when it is positive, and power is converted from watts to kW.
        // The key prints as 16 hex digits.
        sb.Append(FormattableString.Invariant($"work: {work.Kind}{(work.Number > 0 ? $" {work.Number}" : "")} of dam {work.DamId} at ({work.Middle.x:0}, {work.Middle.z:0}): {work.Flow:0.00} m³/s over {work.Head:0.00} m ({work.Upper:0.00} to {work.Lower:0.00}), ") +
                  FormattableString.Invariant($"{work.Power / 1000f:0.0} kW of water power; {work.Width:0.0} m wide, its sill at {work.Sill:0.00}{(float.IsInfinity(work.Soffit) ? "" : FormattableString.Invariant($", its lintel at {work.Soffit:0.00}"))}") +
                  (work.Kind == WorkKind.Gate ? FormattableString.Invariant($"; {work.Open * 100f:0}% open, going to {work.Target * 100f:0}%") : "") +
                  FormattableString.Invariant($"; key {(ulong)work.Key:x16}"));
      }
      else
      {
        sb.Append("work: none within 10 m (a dam's gate, its spilling crest or a breach; [Dams] Enabled on the server)");
      }
      if (DalvavoApi.BestDrop(at, radius, out DropArgs drop))
      {
        // A Fall reads "down the river"; any other kind is named as the thing the water crosses.
        sb.Append(FormattableString.Invariant($"\nbest drop within {radius:0} m: {(drop.Kind == DropKind.Fall ? "down the river" : $"across a {drop.Kind}")}, ") + FormattableString.Invariant(
                  $"in at ({drop.Intake.x:0}, {drop.Intake.z:0}) {drop.Intake.y:0.00}, out at ({drop.Outlet.x:0}, {drop.Outlet.z:0}) {drop.Outlet.y:0.00}: ") +
                  FormattableString.Invariant($"{drop.Flow:0.00} m³/s over {drop.Head:0.000} m, {drop.Power / 1000f:0.00} kW (per in-game second: x48 a real second)"));
      }
      else
      {
        sb.Append(FormattableString.Invariant($"\nbest drop within {radius:0} m: no water passing"));
      }
      return sb.ToString();
    }

    /// `dalvavo drift [minutes]`: where a thing dropped here would be carried by the water,
    /// up to 10 minutes.
    private static string Drift(Vector3 at, string minutes)
    {
      // Run passes "1" when no minutes are given. The negated test also turns away NaN, zero and
      // negative values.
      if (!float.TryParse(minutes, System.Globalization.NumberStyles.Float,
                          System.Globalization.CultureInfo.InvariantCulture, out float m) || !(m > 0f))
      {
        return "dalvavo drift [minutes]: where a thing dropped here floats to, up to 10 minutes";
      }
      // Capped at 10 minutes: "25" becomes 600 s and "0.5" becomes 30 s.
      float seconds = Math.Min(m, 10f) * 60f;
      List<Vector3> path = new List<Vector3>();
      // The returned count is how many points were filled. 1.18 is passed here and printed again
      // in the reply, so both must change together.
      int walked = DalvavoApi.DriftPath(at, seconds, path, 1.18f);
      if (walked == 0)
      {
        return "drift: no current here to carry anything";
      }
      StringBuilder sb = new StringBuilder(
        FormattableString.Invariant($"drift from ({at.x:0}, {at.z:0}), an item at {1.18f:0.00} x the current, as the water runs now:"));
      // The code treats each path entry as one second, with entry 0 at the start. With walked =
      // 150, minute marks come from entries 60 and 120, and the end is reported at 149 s.
      for (int s = 60; s < walked; s += 60)
      {
        sb.Append(FormattableString.Invariant($" {s / 60} min ({path[s].x:0}, {path[s].z:0});"));
      }
      Vector3 end = path[walked - 1];
      // The straight-line distance is measured on the horizontal plane only, so height changes are
      // ignored.
      float distance = new Vector2(end.x - at.x, end.z - at.z).magnitude;
      float along = 0f;
      // The distance travelled adds up the horizontal length of each one-second step.
      for (int s = 1; s < walked; s++)
      {
        along += new Vector2(path[s].x - path[s - 1].x, path[s].z - path[s - 1].z).magnitude;
      }
      sb.Append(FormattableString.Invariant($" ends at ({end.x:0}, {end.z:0}) after {walked - 1} s: {along:0} m travelled, {distance:0} m from here"));
      // If fewer seconds were walked than were asked for, the drift stopped early. One minute asks
      // for 60 s, and walked = 61 covers all of it; 0.51 min is 30.6 s, which rounds up to 31.
      if (walked - 1 < Mathf.CeilToInt(seconds))
      {
        sb.Append(" (stopped early: land, still water, or water Dalvavo doesn't know)");
      }
      return sb.ToString();
    }

    /// Replies are queued from the worker the `dalvavo map` export runs on; the game only reads
    /// them on the main thread.
    private static readonly ConcurrentQueue<string> replies = new ConcurrentQueue<string>();

    /// Console commands are available once the game's terminal exists (`InitTerminal`).
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Register
    {
      /// <summary>
      /// Runs after InitTerminal. The command object is not kept. isCheat is false, so Run's own
      /// Allowed check is the only gate.
      /// </summary>
      private static void Postfix()
      {
        SceneDump.Install();
        _ = new Terminal.ConsoleCommand(
          "dalvavo",
          "[here | report | selftest | waterlevel | perf | overlay | seam ... | seamtest | weather | flood | cofferdam | dam ... | gate | pools | drive | work | drift | rain ... | tide ... | races | map | waterstep ... | mask ... | ownwater ... | damtest | pooltest | spilltest | drivetest | screens | kit ... | scenedump ... | atlas] Dalvavo's water, for testing",
          Run,
          isCheat: false,
          isNetwork: false,
          onlyServer: false,
          isSecret: false,
          allowInDevBuild: false);
      }
    }

    /// The reply queue, for the main-thread flush.
    internal static void Flush()
    {
      SceneDump.Install();
      // The queue is drained fully on each call. If no Console exists at that moment, dequeued
      // replies are dropped without being printed.
      while (replies.TryDequeue(out string reply))
      {
        Terminal terminal = Console.instance;
        terminal?.AddString("Dalvavo: " + reply);
      }
    }

    /// `dalvavo tide`'s hold, in radians of lunar phase, or NaN for following the clock.
    internal static float TideHold = float.NaN;

    /// `dalvavo tide`'s tidal strength multiplier held instead of following the phase, or NaN.
    internal static float StrengthHold = float.NaN;

    /// Whatever a command holds gets let go when the world does.
    internal static void Reset()
    {
      // NaN in both fields means the tide follows the moon and clock again.
      TideHold = float.NaN;
      StrengthHold = float.NaN;
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
      Player player = Player.m_localPlayer;
      // args[0] is "dalvavo" itself. The subcommand is lowercased, and is empty when none was
      // given.
      string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
      if (sub == "atlas")
      {
        // `atlas` runs before the player check, so it works with no local player. Atlas is told
        // the permission result, and any exception becomes a reply rather than escaping.
        Atlas.AllowHere(Allowed(args.Context));
        try
        {
          args.Context.AddString((args.Length > 2 && args[2].ToLowerInvariant() == "stop")
            ? Atlas.Stop("`dalvavo atlas stop`")
            : Atlas.Start());
        }
        catch (System.Exception e)
        {
          args.Context.AddString("atlas: couldn't start (" + e.GetBaseException().Message + ")");
        }
        return;
      }
      // With no local player, every subcommand other than atlas just gets the usage line.
      if (player == null || sub.Length == 0)
      {
        args.Context.AddString(Usage);
        return;
      }
      Vector3 position = player.transform.position;

      switch (sub)
      {
        case "here":
          args.Context.AddString(Diagnostics.Here(position));
          break;
        case "report":
          // A failed report shows the innermost exception's message.
          try { args.Context.AddString("report written: " + Diagnostics.Report(position, Allowed(args.Context))); }
          catch (System.Exception e) { args.Context.AddString("report: couldn't write it (" + e.GetBaseException().Message + ")"); }
          break;
        case "selftest":
          args.Context.AddString(Diagnostics.SelfTest(position));
          break;
        case "waterlevel":
          args.Context.AddString(Diagnostics.WaterLevel(position));
          break;
        case "perf":
        {
          string perf = Diagnostics.Perf();
          args.Context.AddString(perf);
          // The perf text goes to the terminal and is also handed to Status.Write.
          Status.Write(perf);
          break;
        }
        case "overlay":
          args.Context.AddString(FlowOverlay.Toggle());
          break;
        case "seam":
        case "seams":
          args.Context.AddString(RlSeam.Command(args.Length > 2 ? args[2].ToLowerInvariant() : "", position));
          break;
        case "seamtest":
          args.Context.AddString(RlSeam.SelfTest());
          break;
        case "weather":
          args.Context.AddString(Rain.Describe(position));
          break;
        case "floods":
        case "flood":
          args.Context.AddString(Diagnostics.Flood(position));
          break;
        case "drift":
          // With no argument, drift uses one minute.
          args.Context.AddString(Drift(position, args.Length > 2 ? args[2] : "1"));
          break;
        case "rain":
          // With no argument, rain uses "rain"; the permission result is passed on so TestRain can
          // decide what to allow.
          args.Context.AddString(TestRain.Command(args.Length > 2 ? args[2] : "rain", Allowed(args.Context)));
          break;
        case "cofferdams":
        case "cofferdam":
          args.Context.AddString(Cofferdams.Command(position));
          break;
        case "dams":
        case "dam":
          // With a third argument, dam goes to DamMarks; without one, it reports the dams here.
          args.Context.AddString(args.Length > 2
            ? DamMarks.Command(args[2].ToLowerInvariant(), position)
            : Dams.Command(position));
          break;
        case "gates":
        case "gate":
          // A bare `gate` acts like a bare `dam`; only setting a gate needs Allowed.
          args.Context.AddString(args.Length <= 2 ? Dams.Command(position)
            : Allowed(args.Context) ? Gate(args[2].ToLowerInvariant())
            : "dalvavo gate <0..1 | off>: devcommands first (or, on a server, be one of its admins)");
          break;
        case "pool":
        case "pools":
          args.Context.AddString(KeptPools.Command(position));
          break;
        case "work":
          args.Context.AddString(Work(position, args.Length > 2 ? args[2] : null));
          break;
        case "drives":
        case "drive":
          args.Context.AddString(LogDrive.Describe(position));
          break;
        default:
          // Everything else holds, changes or reads more of the world: devcommands first.
          if (!Allowed(args.Context))
          {
            args.Context.AddString("dalvavo " + sub + ": devcommands first (or, on a server, be one of its admins)");
            break;
          }
          switch (sub)
          {
            case "tide":
              args.Context.AddString(Tide(args.Length > 2 ? args[2].ToLowerInvariant() : "", position));
              break;
            case "races":
              args.Context.AddString(CurrentField.Races(position));
              break;
            case "map":
              // The export runs in the background. Each line it reports is queued and printed
              // later by Flush, not written to the terminal directly.
              CurrentField.ExportFlowMap(RiverSources.Current(), ZoneSystem.instance.m_waterLevel,
                                         line => replies.Enqueue(line));
              args.Context.AddString(
                "writing the flow map in the background (10-30 s): BepInEx/config/Dalvavo-flowmap.json");
              break;
            case "mask":
              args.Context.AddString(WaterMask.Command(args.Length > 2 ? args[2].ToLowerInvariant() : "", position));
              break;
            case "damtest":
              args.Context.AddString(Dams.SelfTest());
              break;
            case "pooltest":
              args.Context.AddString(KeptPools.SelfTest());
              break;
            case "spilltest":
              args.Context.AddString(BuiltSurfaces.SpillTest());
              break;
            case "ownwater":
              args.Context.AddString(BuiltSurfaces.Command(args.Length > 2 ? args[2].ToLowerInvariant() : "", position));
              break;
            case "drivetest":
              args.Context.AddString(LogDrive.SelfTest());
              break;
            case "sheettest":
            {
              // These copies drop "dalvavo" and the subcommand, so the callee sees only its own
              // arguments.
              string[] sheetArgs = new string[System.Math.Max(0, args.Length - 2)];
              // The subcommand always exists at this point, so args.Length is at least 2 and the
              // Max guard keeps the array length from going negative.
              for (int i = 0; i < sheetArgs.Length; i++) { sheetArgs[i] = args[i + 2]; }
              args.Context.AddString(SlopedSheets.Command(sheetArgs, position));
              break;
            }
            case "kit":
            {
              string[] kitArgs = new string[System.Math.Max(0, args.Length - 2)];
              for (int i = 0; i < kitArgs.Length; i++) { kitArgs[i] = args[i + 2]; }
              args.Context.AddString(TestKit.Command(kitArgs, position));
              break;
            }
            case "screens":
              args.Context.AddString(Screens.Dump());
              break;
            case "scenedump":
            {
              string[] dumpArgs = new string[System.Math.Max(0, args.Length - 2)];
              for (int i = 0; i < dumpArgs.Length; i++) { dumpArgs[i] = args[i + 2]; }
              args.Context.AddString(SceneDump.Command(dumpArgs, position));
              break;
            }
            case "waterstep":
            {
              string[] liftArgs = new string[System.Math.Max(0, args.Length - 2)];
              for (int i = 0; i < liftArgs.Length; i++) { liftArgs[i] = args[i + 2]; }
              args.Context.AddString(Diagnostics.WaterStep(position, liftArgs));
              break;
            }
            default:
              // An unknown subcommand gets here only after passing Allowed; otherwise the
              // devcommands reply above is shown instead.
              args.Context.AddString("dalvavo: no '" + sub + "' (" + Usage + ")");
              break;
          }
          break;
      }
    }

    /// devcommands, or, as a client, admin of the server.
    private static bool Allowed(Terminal terminal)
    {
      // True with devcommands, or for a client (not the server) whose local player is admin or
      // host. A server without devcommands gets false.
      return terminal.IsCheatsEnabled()
             || (ZNet.instance != null && !ZNet.instance.IsServer()
                 && ZNet.instance.LocalPlayerIsAdminOrHost());
    }

    /// What the moon is doing with the river, and the commands to hold the tide for a test;
    /// unless the reply is the usage line, what the north ice does here follows it.
    private static string Tide(string to, Vector3 at)
    {
      string answer = Tide(to);
      // The usage reply is recognised by this prefix. If the usage text stopped starting with
      // "dalvavo tide ", the ice report would be appended to it.
      if (!answer.StartsWith("dalvavo tide "))
      {
        answer += NorthIce.Here(at);
      }
      return answer;
    }

    private static string Tide(string to)
    {
      switch (to)
      {
        // TideHold is an angle whose sine is the stream. Flood (π/2) gives +1 and ebb (3π/2) gives
        // −1. High and slack (π) and low (0) all give a stream of 0, but the open-sea level is
        // +Range at π and −Range at 0.
        case "flood": TideHold = Mathf.PI / 2f; break;
        case "slack":
        case "high": TideHold = Mathf.PI; break;
        case "ebb": TideHold = 3f * Mathf.PI / 2f; break;
        case "low": TideHold = 0f; break;
        // Spring and neap change only StrengthHold, by the configured SpringNeap amount, and leave
        // the phase alone.
        case "spring": StrengthHold = 1f + TideTime.SpringNeap.Value; break;
        case "neap": StrengthHold = 1f - TideTime.SpringNeap.Value; break;
        case "auto":
        case "off": TideHold = float.NaN; StrengthHold = float.NaN; break;
        // An empty argument changes nothing and just reports the current state.
        case "":
          break;
        default:
          if (!float.TryParse(to, System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out float level))
          {
            return "dalvavo tide flood | ebb | high | low | spring | neap | auto | a number from -1 (full ebb) to 1 (full flood)";
          }
          // A number is clamped and turned into an angle with arcsine, so its sine gives the same
          // number back: 0.5 becomes π/6, and 2 is clamped to 1, the same as flood. These angles
          // lie between −π/2 and π/2, so their cosine is never negative and the reported open-sea
          // level is never above zero; 0 matches `low`.
          TideHold = Mathf.Asin(Mathf.Clamp(level, -1f, 1f));
          break;
      }

      // A spring/neap hold leaves the phase to the clock, so it has to be checked before the
      // phase one; and holding a tide does not let go of a hold the other way.
      if (float.IsNaN(TideHold) && !float.IsNaN(StrengthHold))
      {
        return $"{(StrengthHold > 1f ? "spring" : "neap")} tides held (x{StrengthHold:0.00}) in your game; `dalvavo tide auto` lets them follow the moon again";
      }
      if (!float.IsNaN(TideHold))
      {
        float held = Mathf.Sin(TideHold);
        // The open-sea level is −Range·cos(angle): at π (high) it is +Range.
        return $"tide held at {TideName(held)} (stream {held:+0.00;-0.00}, open-sea level {-TideLevels.Range.Value * Mathf.Cos(TideHold):+0.0;-0.0} m) in your game; `dalvavo tide auto` lets it follow the clock again";
      }

      if (EnvMan.instance == null)
      {
        // Without EnvMan there is no moon state to report.
        return "the tide follows the time of day";
      }
      double days = TideTime.Days;
      float angle = TideTime.Angle(days);
      float phase = Mathf.Sin(angle);
      float strength = TideTime.Strength(days);
      // The angle modulo π is under π/2 while the stream's size grows. 0.3π gives "rising toward
      // full flood", 0.7π "flood easing", and 1.3π "ebb building".
      bool rising = angle % Mathf.PI < Mathf.PI / 2f;
      string towards = phase > 0f ? (rising ? "rising toward full flood" : "flood easing")
                                  : (rising ? "ebb building" : "ebb easing");
      string kind = TideTime.Kind(strength);
      // Kind returns null between the two extremes, which is then described in words.
      string spring = kind != null ? kind + " tides" : "between springs and neaps";
      return $"the tide follows the moon: {TideName(phase)} at {Mathf.Abs(phase) * 100f:0}% ({towards}); it turns in {TideTime.MinutesToTurn(angle):0.0} min. " +
             $"{spring} (x{strength:0.00}); next spring tides in {TideTime.DaysToSpring(days):0.0} game days";
    }

    /// What `phase` (sin of the lunar angle) is called: "slack", "flood" or "ebb".
    internal static string TideName(float phase)
    {
      // Phases within ±0.15 count as slack: 0.1 is slack, 0.2 is flood and −0.5 is ebb.
      return Mathf.Abs(phase) < 0.15f ? "slack" : phase > 0f ? "flood" : "ebb";
    }

    /// `dalvavo races` and `dalvavo map` name directions; eight of them as compass points.
    internal static string Compass(Vector2 v)
    {
      string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
      // Atan2(x, y) puts 0° on +y and 90° on +x, so N is +y and E is +x.
      float heading = Mathf.Atan2(v.x, v.y) * Mathf.Rad2Deg;
      // The heading is rounded to the nearest 45° sector, and adding 8 wraps negative values. (−1,
      // 0) gives −90°, then −2, then index 6 (W). Math.Round sends ties to even: 22.5° gives N and
      // 67.5° gives E.
      return names[((int)Math.Round((double)(heading / 45f)) % 8 + 8) % 8];
    }
  }
}
