using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;

namespace Dalvavo;

/// <summary>
/// The seed atlas: while it runs, the flow-map viewer on this machine can ask it for the flow map
/// of any seed (http://localhost:Port/map?seed=...&amp;key=...), or of the world being played
/// (seed @here). It listens on this machine only, and answers only asks that carry the key it
/// writes to Dalvavo-atlas-key.txt when it starts and deletes when it stops. A world for a seed is
/// made beside the one being played; one map is made at a time.
/// </summary>
internal static class Atlas
{
  internal static ConfigEntry<int> Port;

  const string KeyFile = "Dalvavo-atlas-key.txt";
  const string Here = "@here";

  sealed class Ask
  {
    public HttpListenerContext Context;
    public string Seed;
  }

  static readonly object gate = new object();
  static HttpListener listener;
  static CancellationTokenSource cancel;
  static string key;
  static volatile bool busy;
  static volatile bool allowedHere;
  static readonly ConcurrentQueue<Ask> asks = new ConcurrentQueue<Ask>();

  static string KeyPath => Path.Combine(Paths.ConfigPath, KeyFile);

  internal static void Bind(ConfigFile config)
  {
    Port = config.Bind("Atlas", "Port", 8877,
      new ConfigDescription("The port on this machine where a running seed atlas (\"dalvavo atlas\", or the server's \"atlas\" " +
        "command) answers the flow-map viewer: /map?seed=<seed>&key=<key> for the flow map of that seed's world, seed @here for " +
        "the world being played. It listens on this machine only; the key is in Dalvavo-atlas-key.txt while it runs.",
        new AcceptableValueRange<int>(1024, 65535)));
  }

  /// <summary>
  /// Whether whoever starts the atlas here has the rights (devcommands, or a server's admins):
  /// without them, on a game that doesn't host the world, it makes no map of the world being
  /// played (@here), only of seeds asked for.
  /// </summary>
  internal static void AllowHere(bool allowed)
  {
    allowedHere = allowed;
  }

  internal static string Start()
  {
    lock (gate)
    {
      if (listener != null) return $"atlas: already running on {Address} (its key is in {KeyPath})";
      var made = new HttpListener();
      made.Prefixes.Add(Address);
      // Throws when the port is taken; the callers say so as a failed start.
      made.Start();
      byte[] raw = new byte[16];
      using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
      key = Hex(raw);
      try
      {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(KeyPath, key + Environment.NewLine);
      }
      catch
      {
        made.Close();
        key = null;
        throw;
      }
      listener = made;
      cancel = new CancellationTokenSource();
      HttpListener on = made;
      CancellationToken token = cancel.Token;
      _ = Task.Run(() => Listen(on, token));
      string line = $"atlas: running on {Address} (its key is in {KeyPath}; " +
        (allowedHere || ZNet.instance == null || ZNet.instance.IsServer() ? "@here and any seed" : "any seed, not @here without devcommands or a server's admins") + ")";
      return line;
    }
  }

  internal static string Stop(string why)
  {
    lock (gate)
    {
      if (listener == null) return "atlas: not running";
      cancel.Cancel();
      try { listener.Close(); } catch (Exception) { }
      listener = null;
      key = null;
      try { File.Delete(KeyPath); } catch (Exception e) { Status.Write("atlas: its key file couldn't be deleted (" + e.GetBaseException().Message + ")"); }
      // Asks still waiting get no map.
      while (asks.TryDequeue(out Ask left)) Answer(left.Context, 503, "the atlas stopped");
      string line = "atlas stopped (" + why + ")";
      Status.Write(line);
      return line;
    }
  }

  /// <summary>
  /// Each frame: the next ask is taken up when no map is being made. What the world being played
  /// holds is read here, on the main thread; a seed's world and the map are made on a worker.
  /// </summary>
  internal static void Pump()
  {
    if (listener == null || busy || !asks.TryDequeue(out Ask ask)) return;
    CancellationToken token = cancel.Token;
    WorldGenerator here = null;
    string world = null, seed = null, preset = null, from = null;
    Channel[] rivers = null;
    if (ask.Seed == Here)
    {
      here = ZNet.instance != null ? WorldGenerator.instance : null;
      if (here == null) { Answer(ask.Context, 404, "@here: no world is being played"); return; }
      // The game hosting the world holds it already; others need the rights.
      if (!allowedHere && !ZNet.instance.IsServer()) { Answer(ask.Context, 403, "@here: needs devcommands, or to be one of the server's admins"); return; }
      try
      {
        World w = here.m_world;
        world = ZNet.instance.GetWorldName();
        seed = w != null ? w.m_seedName : null;
        preset = RiverSources.Preset(w);
        from = RiverSources.Name;
        rivers = RiverSources.Current();
      }
      catch (Exception e)
      {
        Answer(ask.Context, 500, "couldn't read the world being played (" + e.GetBaseException().Message + ")");
        return;
      }
    }
    busy = true;
    _ = Task.Run(() =>
    {
      try
      {
        WorldGenerator wg = here;
        if (wg == null)
        {
          // A world of its own for the atlas, made beside the one being played: Riverheim's when
          // Riverheim would make it, its rivers built before they are read.
          var w = new World("atlas " + ask.Seed, ask.Seed);
          bool riverheim = RiverSources.ByRiverheim(w);
          if (!WorldExtent.MakeBeside(() => new WorldGenerator(w), out wg))
          {
            Answer(ask.Context, 409, ask.Seed + ": no world is made for a seed while a world is being played here (@here still works)");
            return;
          }
          if (riverheim && !RiverSources.Build(wg, token)) token.ThrowIfCancellationRequested();
          world = ask.Seed;
          seed = w.m_seedName;
          preset = RiverSources.Preset(w);
          from = riverheim ? "Riverheim's" : "Valheim's";
          rivers = RiverSources.For(wg);
        }
        token.ThrowIfCancellationRequested();
        string json = CurrentField.AtlasMap(wg, rivers, world, from, seed, preset);
        token.ThrowIfCancellationRequested();
        Answer(ask.Context, 200, json, "application/json");
        Status.Write($"atlas: map of {(ask.Seed == Here ? "the world being played" : "seed " + ask.Seed)} made ({json.Length / 1024} KB)");
      }
      catch (OperationCanceledException) { Answer(ask.Context, 503, "the atlas stopped"); }
      catch (Exception e)
      {
        Answer(ask.Context, 500, "couldn't make the map (" + e.GetBaseException().Message + ")");
        Status.Write("atlas: the map of " + ask.Seed + " couldn't be made (" + e.GetBaseException().Message + ")");
      }
      finally { busy = false; }
    });
  }

  /// <summary>
  /// The world changed: rights given for the last one don't carry over. The atlas keeps running.
  /// </summary>
  internal static void Forget()
  {
    allowedHere = false;
  }

  /// <summary>
  /// A short mark of a seed that tells seeds apart without giving the seed away: the first six
  /// bytes of its SHA-256, in hex.
  /// </summary>
  internal static string Fingerprint(string seed)
  {
    using (SHA256 sha = SHA256.Create())
    {
      byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed ?? ""));
      return Hex(hash).Substring(0, 12);
    }
  }

  static string Address => $"http://localhost:{Port.Value}/";

  static async Task Listen(HttpListener on, CancellationToken token)
  {
    while (!token.IsCancellationRequested)
    {
      HttpListenerContext context;
      try { context = await on.GetContextAsync().ConfigureAwait(false); }
      catch (Exception) { return; } // closed by Stop
      try { Take(context); }
      catch (Exception e) { Answer(context, 500, e.GetBaseException().Message); }
    }
  }

  // On the listener's thread: only asks with the key get queued.
  static void Take(HttpListenerContext context)
  {
    HttpListenerRequest request = context.Request;
    string given = request.QueryString["key"];
    string own = key;
    if (own == null || given == null || !Same(given, own)) { Answer(context, 403, "the key in " + KeyFile + " is needed"); return; }
    if (request.Url.AbsolutePath != "/map") { Answer(context, 404, "ask /map?seed=<seed>&key=<key> (seed @here for the world being played)"); return; }
    string seed = (request.QueryString["seed"] ?? "").Trim();
    if (seed.Length == 0) { Answer(context, 400, "no seed: /map?seed=<seed>&key=<key>"); return; }
    asks.Enqueue(new Ask { Context = context, Seed = seed });
  }

  // Compared in full whatever differs, so the time taken doesn't tell how much of a key was right.
  static bool Same(string a, string b)
  {
    int diff = a.Length ^ b.Length;
    for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
    return diff == 0;
  }

  static void Answer(HttpListenerContext context, int code, string text, string type = "text/plain")
  {
    try
    {
      byte[] body = Encoding.UTF8.GetBytes(text);
      HttpListenerResponse response = context.Response;
      response.StatusCode = code;
      response.ContentType = type + "; charset=utf-8";
      // The viewer is a page opened from a file, so its asks come from another origin.
      response.AddHeader("Access-Control-Allow-Origin", "*");
      response.ContentLength64 = body.Length;
      response.OutputStream.Write(body, 0, body.Length);
      response.Close();
    }
    catch (Exception) { } // the asker went away
  }

  static string Hex(byte[] bytes)
  {
    var b = new StringBuilder(bytes.Length * 2);
    foreach (byte x in bytes) b.Append(x.ToString("x2"));
    return b.ToString();
  }
}
