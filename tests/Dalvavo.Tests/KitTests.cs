using System;
using System.IO;
using Xunit;
using UnityEngine;

public class KitTests
{
    const float RiverX = 4510f, RiverZ = -3580f;
    static System.Text.StringBuilder log = new System.Text.StringBuilder();
    static void F() => File.WriteAllText("/tmp/art-jlb/out/explore5.txt", log.ToString());
    static void T(string l) { log.Append("> " + l + "\n"); try { log.Append(Start.Type(l)); } catch (Exception e) { log.Append("EXC " + e + "\n"); } F(); }
    static void W(int n) { for (int i = 0; i < n; i++) { var s = Start.Printed(() => Start.Frames(1, 0.1f)); System.Threading.Thread.Sleep(5); } }

    [Fact]
    public void Explore()
    {
        Start.World(x: RiverX, z: RiverZ);
        T("devcommands");
        W(60);
        var rivers = WorldGenerator.instance.GetRivers();
        for (int r = 0; r < rivers.Count; r++)
            for (float t = 0.1f; t < 0.95f; t += 0.2f)
            {
                Vector2 p = Vector2.Lerp(rivers[r].p0, rivers[r].p1, t);
                Player.m_localPlayer.transform.position = new Vector3(p.x, WorldGenerator.instance.GetHeight(p.x, p.y), p.y);
                W(15);
                log.Append($"river {r} t {t:0.0} at {p}\n");
                T("dalvavo kit pool");
                if (log.ToString().Contains("basin dug")) return;
            }
    }
}
