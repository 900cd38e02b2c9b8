using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class KeptPoolTests
{
    // The kit's basin beside river 0, joined by its channel and cut off when it is
    // filled, is kept by the server, and saving the world writes it to the world's file.
    [Fact]
    public void KitPoolIsKeptAndSavedWithTheWorld()
    {
        var file = Path.Combine(BepInEx.Paths.ConfigPath, "Dalvavo-water", "Dalvavo.txt");
        // The look reckons with the tide's high water and a surge over the river's drawn level, and so does the kit's
        // bank: here, by a tidal river at low water, a bank 0.3 m over the water as it is now would be overtopped.
        Start.World("kelpmoor42", x: 5051f, z: 5486f);
        try
        {
            if (!Start.Terminal.IsCheatsEnabled()) Start.Type("devcommands");
            var clock = Stopwatch.StartNew();
            // The rivers' lines, levels and sea worked out, so the server's look runs from the start.
            while (Dalvavo.CurrentField.Lines.For(WorldGenerator.instance) == null || Dalvavo.CurrentField.SeaPending || Dalvavo.CurrentField.LevelPlan == null)
            {
                if (clock.Elapsed.TotalSeconds > 60) throw new TimeoutException("the rivers' levels not ready in 60 s");
                Time.realtimeSinceStartup += 0.25f;
                Start.Frames(1);
                System.Threading.Thread.Sleep(10);
            }
            for (int i = 0; i < 6; i++) { Time.realtimeSinceStartup += 2.5f; Start.Frames(1); }

            string said = Start.Type("dalvavo kit pool");
            Assert.Contains("kit pool 1: beside river 0", said);
            clock.Restart();
            while (!said.Contains("kit pool 1: done") && !said.Contains("kit pool 1: no kept pool") && !said.Contains("kit pool 1: after 30 s"))
            {
                if (clock.Elapsed.TotalSeconds > 60) throw new TimeoutException("the kit pool not through in 60 s: " + said);
                said += Start.Printed(() => { Time.realtimeSinceStartup += 0.5f; Start.Frames(1, 0.1f); });
                System.Threading.Thread.Sleep(5);
            }
            Assert.Matches(@"kit pool 1: done: kept pool \d+, held at 30\.\d\d", said);
            var pools = Start.Type("dalvavo pools");
            Assert.Contains("the server (this game) keeps 1 pool;", pools);
            var held = Regex.Match(pools, @"\d+: \(50\d\d, 55\d\d\), .* held since .* at (30\.\d\d),.*; key ([0-9a-f]+)");
            Assert.True(held.Success, pools);

            ZNet.instance.Save(true);
            Assert.True(File.Exists(file), file + " not written");
            Assert.Matches(@"\n10 " + held.Groups[2].Value + @" \S+ # held at " + held.Groups[1].Value.Replace(".", @"\.") + ", ", File.ReadAllText(file));
        }
        finally
        {
            if (File.Exists(file)) File.Delete(file);
        }
    }
}
