using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace Dalvavo;

// Branches the rivers wash up: spots inside tight bends and beside swallow holes, just above the water the
// tides and the river's spring high water reach, worked out once per world off the main thread. Near
// players, a spot whose piece is gone (or was picked) gets a fresh one every so often.
static class Driftwood {
	internal static ConfigEntry<bool> Enabled;
	internal static ConfigEntry<float> Every;
	internal static ConfigEntry<string> Prefab;

	// How close two spots may be.
	const float Spacing = 60;

	/// <summary>
	/// Volatile: written by the search task, read on the main thread.
	/// </summary>
	volatile static Driftwood.Spots spots;
	static WorldGenerator current;
	static float next;
	/// <summary>
	/// Set before the search task starts and cleared in its finally, so only one search runs at a
	/// time.
	/// </summary>
	volatile static bool finding;

	// Marks every piece this put down, so they can be found again (and removed).
	internal static readonly int Marker = "Dalvavo.driftwood".GetStableHashCode();

	// The grid the spots are looked up by, and how far from a player a spot is still filled.
	const float Near = 250;

	// Nothing turns up this close to anyone.
	const float Unseen = 40;

	// How tight a bend has to be.
	const float Bend = 35;

	internal static void Bind(ConfigFile config) {
		Enabled = config.Bind("Driftwood", "Enabled", true,
			"Server: driftwood (branches, for wood) washes up inside the rivers' tight bends and beside swallow holes, topped up near players as time goes by.");
		Every = config.Bind("Driftwood", "EveryMinutes", 20f,
			"Server: how often the river brings more (real minutes; an in-game day is about 30).");
		Prefab = config.Bind("Driftwood", "Prefab", "Pickable_Branch",
			"Server: what washes up: a pickable's prefab name, or several separated by commas (each spot gets one of them at random; a name given twice comes twice as often). Any networked prefab is taken, not only pickables: a creature or a piece comes at every spot along every river, again whenever it's gone, and \"driftwood remove\" or a spot moving takes it away (a tamed one too).");
	}

	// How far above the sea the highest tide reaches.
	static float HighTide()
		=> Math.Max(0, TideLevels.Range.Value) * (1 + Math.Max(0, TideTime.SpringNeap.Value));

	// The spots found for the world we're in, if they're done.
	static Spots Found() {
		Spots found = spots;
		// Spots found for another world are ignored, which also drops a search that finished after
		// the world changed.
		if (found == null || found.World != WorldGenerator.instance) {
			return null;
		}

		return found;
	}

	sealed class Spots {
		public WorldGenerator World;
		public List<Vector2> At;
		// The river's spring high water at each spot.
		public List<float> High;
		// Indexes into At, by cell of Near.
		public Dictionary<long, List<int>> Grid;
		// What's been put down at each spot.
		public Dictionary<int, ZDOID> Placed;
		// Marked pieces at no spot now, taken away once nobody's near them.
		public List<ZDOID> Stranded;
	}

	struct Search {
		public HashSet<long> taken;
		public List<Vector2> found;
		public List<float> spring;
		public RiverLevels.Plan levels;
		public float tides;
	}

	internal static void Update(float now, Func<Channel[]> rivers) {
		if (current != WorldGenerator.instance) {
			current = WorldGenerator.instance;
			// A new world is looked at straight away.
			next = 0;
		}

		if (!Enabled.Value || now < next || finding) {
			return;
		}

		Spots found = Found();
		if (found == null) {
			// If the search fails, it is tried again 30 s on.
			next = now + 30;
			// Everything the task needs from the game's singletons is read here first, on the main
			// thread.
			Channel[] all = rivers();
			float ocean = ZoneSystem.instance.m_waterLevel;
			float high = HighTide();
			WorldGenerator from = current;
			List<Vector2> holes = Rocks.Holes();
			List<Vector3> rocks = Rocks.Footprints();
			finding = true;
			Task.Run(() => {
				try {
					RiverLevels.Plan levels = null;
					try {
						// On failure levels stays null and the search goes on without it.
						levels = CurrentField.LevelsFor(from, all, ocean);
					} catch (Exception x) {
						Status.Write("driftwood: the rivers' levels couldn't be worked out (" + x.GetBaseException().Message + "); it washes up above the tides only");
					}

					List<Vector2> at = Find(all, holes, rocks, ocean, high, from, levels, out List<float> above);
					Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
					for (int i = 0; i < at.Count; i++) {
						// Floor rather than a cast, so negative coordinates land in the right
						// cell: x = −10 is cell −1, not 0.
						long key = CurrentField.Key((int)Math.Floor(at[i].x / Near), (int)Math.Floor(at[i].y / Near));
						if (!grid.TryGetValue(key, out List<int> cell)) {
							grid[key] = cell = [];
						}

						cell.Add(i);
					}

					// Published whole in one write, so readers never see a half-built set; Placed
					// and Stranded are filled by the first Bring.
					spots = new Driftwood.Spots {
						World = from,
						At = at,
						High = above,
						Grid = grid,
					};
					Status.Write(string.Format("driftwood: {0} spots where it washes up ({1} swallow holes among them at most); ", at.Count, holes.Count)
						+ (levels != null ? string.Format("{0} of them above a river's spring high water, up to {1:0.00} m", above.Count(h => h >= 0.05f), above.Count > 0 ? above.Max() : 0f) : "above the tides (no river levels)"));
				} catch (Exception x) {
					Status.Write(string.Format("driftwood failed: {0}", x));
				} finally {
					finding = false;
				}
			});
			return;
		}

		// Nobody about: let it wait rather than fill spots no one came to see.
		if (global::ZNet.instance.GetPeers().Count == 0 && Player.m_localPlayer == null) {
			next = now + 60;
			return;
		}

		// At least a minute: the default 20 gives 1200 s.
		next = now + Math.Max(1, Every.Value) * 60;
		Bring(found);
	}

	internal static void Command(string what) {
		Spots found = Found();
		if (what == "remove") {
			int removed = Marked.Remove(Marker);
			// Cleared rather than nulled, so the next round refills every spot without reattaching
			// the removed pieces.
			found?.Placed?.Clear();
			Status.Write(string.Format("driftwood: removed {0}", removed));
			return;
		}

		if (found == null) {
			Status.Write("driftwood: still finding where it washes up; try again in a minute");
			return;
		}

		Bring(found);
	}

	// Whether a rock (x, z and its radius) stands on the point.
	static bool Covered(List<Vector3> rocks, Vector2 p, float margin) {
		foreach (Vector3 rock in rocks) {
			// The rock's y holds its z; margin widens every rock alike.
			float dx = rock.x - p.x, dz = rock.y - p.y, r = rock.z + margin;
			if (dx * dx + dz * dz < r * r) {
				return true;
			}
		}

		return false;
	}

	static List<Vector2> Find(Channel[] rivers, List<Vector2> holes, List<Vector3> rocks, float ocean, float high, WorldGenerator world, RiverLevels.Plan levels, out List<float> above) {
		Search state = default;
		state.levels = levels;
		state.found = [];
		state.spring = above = [];
		state.taken = [];
		// 5 cm above the highest tide counts as clear of it.
		state.tides = ocean + high + 0.05f;

		// Beside each swallow hole: the first ground just above the water, in widening rings around it.
		foreach (Vector2 hole in holes) {
			bool found = false;
			// Rings at 4, 5.5 … 11.5 m, 16 directions each; the first fitting point ends the
			// search for that hole.
			for (float step = 4; step <= 12 && !found; step += 1.5f) {
				for (int i = 0; i < 16 && !found; i++) {
					float angle = i * Mathf.PI / 8;
					Vector2 pos = hole + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * step;
					if (Judges(world.GetHeight(pos.x, pos.y), pos, ref state) && !Covered(rocks, pos, 0.75f)) {
						Take(pos, ref state);
						found = true;
					}
				}
			}
		}

		// Inside each tight bend: out from the bend's middle to where the bank comes up out of the water.
		foreach (Channel ch in rivers) {
			foreach ((Vector2 at, Vector2 down, float curve) in Geometry.Bends(ch, Bend, 4)) {
				// Steps a metre at a time from half the curve to 24 m past it; only the first
				// ground at or above the water is judged, and a bank too high there gives no spot.
				for (float u = 0.5f * curve; u <= curve + 24; u++) {
					Vector2 bend = at + down * u;
					float ground = world.GetHeight(bend.x, bend.y);
					if (ground >= Height(bend, ref state)) {
						// The mark sits 0.8 m further out than the point judged.
						Vector2 markHere = bend + down * 0.8f;
						if (!Judges(ground, bend, ref state) || Covered(rocks, markHere, 0.75f)) {
							break;
						}

						Take(markHere, ref state);
						break;
					}
				}
			}
		}

		return state.found;
	}

	// Takes the spot unless another one is already within Spacing of it.
	static bool Take(Vector2 p, ref Search state) {
		int cx = (int)Math.Floor(p.x / Spacing), cz = (int)Math.Floor(p.y / Spacing);
		for (int dx = -1; dx <= 1; dx++) {
			for (int dz = -1; dz <= 1; dz++) {
				// Cells are Spacing wide, so any spot within Spacing lies in these nine; the cell
				// test only skips the distance check when none of them is taken.
				if (state.taken.Contains(CurrentField.Key(cx + dx, cz + dz)) && state.found.Any(q => (q - p).sqrMagnitude < Spacing * Spacing)) {
					return false;
				}
			}
		}

		state.taken.Add(CurrentField.Key(cx, cz));
		state.found.Add(p);
		// Kept index for index with found.
		state.spring.Add(RiverLevels.SpringHigh(state.levels, p.x, p.y));
		return true;
	}

	// The highest the water comes at the point.
	static float Height(Vector2 p, ref Search state)
		=> state.tides + RiverLevels.SpringHigh(state.levels, p.x, p.y);

	// Ground above the highest water, but not more than a metre and a half above it.
	static bool Judges(float ground, Vector2 p, ref Search state) {
		float water = Height(p, ref state);
		return ground >= water && ground < water + 1.5f;
	}

	static void Bring(Spots here) {
		List<Vector2> at = here.At;
		List<ZNetView> yards = [];
		List<string> @object = [];
		// Commas and semicolons both separate; blanks go, duplicates stay, so a name given twice
		// is drawn twice as often.
		foreach (string name in Prefab.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim()).Where(name => name.Length > 0)) {
			GameObject asset = ZNetScene.instance.GetPrefab(name);
			ZNetView part = asset != null ? asset.GetComponent<ZNetView>() : null;
			if (part != null) {
				yards.Add(part);
			} else {
				@object.Add(name);
			}
		}

		if (@object.Count > 0) {
			Status.Write("driftwood: no prefab called " + string.Join(", ", @object) + (yards.Count > 0 ? " (left out)" : ""));
		}

		if (yards.Count == 0) {
			return;
		}

		// First time round: what was put down before goes back to its spot, or is stranded if it has none.
		if (here.Placed == null) {
			here.Placed = new Dictionary<int, ZDOID>();
			here.Stranded = [];
			foreach (ZDO last in Marked.All(Marker)) {
				Vector3 p = last.GetPosition();
				int best = -1;
				// 3 m, squared; a piece farther than that from every spot is stranded.
				float range = 3 * 3;
				for (int i = 0; i < at.Count; i++) {
					float but = (at[i] - (new Vector2(p.x, p.z))).sqrMagnitude;
					if (but < range) {
						range = but;
						best = i;
					}
				}

				if (best >= 0) {
					here.Placed[best] = last.m_uid;
				} else {
					here.Stranded.Add(last.m_uid);
				}
			}
		}

		// Where people are: the peers' positions plus this machine's own player.
		List<Vector3> knew = global::ZNet.instance.GetPeers().Where(p => p.IsReady()).Select(p => p.m_refPos).ToList();
		if (Player.m_localPlayer != null) {
			knew.Add(Player.m_localPlayer.transform.position);
		}

		float ocean = ZoneSystem.instance.m_waterLevel + HighTide() + 0.05f;
		int added = 0, dropped = 0;
		// Backwards, so RemoveAt doesn't shift entries still to be visited.
		for (int i = here.Stranded.Count - 1; i >= 0; i--) {
			ZDO last = ZDOMan.instance.GetZDO(here.Stranded[i]);
			if (last != null) {
				Vector3 where = last.GetPosition();
				// Not while anyone can see it go.
				if (knew.Any(p => new Vector2(where.x - p.x, where.z - p.z).sqrMagnitude < 40 * 40)) {
					// Stays listed, to be tried again next round.
					continue;
				}

				last.SetOwner(ZDOMan.GetSessionID());
				ZDOMan.instance.DestroyZDO(last);
				dropped++;
			}

			// Dropped from the list whether destroyed here or already gone.
			here.Stranded.RemoveAt(i);
		}

		// Unseeded, so each round draws differently.
		System.Random turn = new System.Random();
		// A spot near several players is handled once.
		HashSet<int> seen = [];

		foreach (Vector3 player in knew) {
			int cx = (int)Math.Floor(player.x / Near), cz = (int)Math.Floor(player.z / Near);
			for (int dx = -1; dx <= 1; dx++) {
				for (int dz = -1; dz <= 1; dz++) {
					if (here.Grid.TryGetValue(CurrentField.Key(cx + dx, cz + dz), out List<int> near)) {
						foreach (int index in near) {
							Vector2 spot = at[index];
							// 62500 is Near squared: spots in a neighbouring cell but more than
							// 250 m away are skipped.
							if ((spot - new Vector2(player.x, player.z)).sqrMagnitude > 62500f) {
								continue;
							}

							if (!seen.Add(index)) {
								continue;
							}

							// Nothing appears under anyone's nose.
							if (knew.Any(p => (spot - new Vector2(p.x, p.z)).sqrMagnitude < 40 * 40)) {
								continue;
							}

							// Still there and not picked: nothing to do.
							if (here.Placed.TryGetValue(index, out ZDOID id)) {
								ZDO existing = ZDOMan.instance.GetZDO(id);
								// A picked pickable is cleared and replaced; anything without the
								// picked flag stays until it's gone.
								if (existing != null && !existing.GetBool(ZDOVars.s_picked, false)) {
									continue;
								}

								if (existing != null) {
									existing.SetOwner(ZDOMan.GetSessionID());
									ZDOMan.instance.DestroyZDO(existing);
								}
							}

							// A spot without a stored level is judged against the tides alone.
							if (!Ground(spot, ocean + (here.High != null && index < here.High.Count ? here.High[index] : 0), out float ground)) {
								continue;
							}

							ZNetView prefab = yards[turn.Next(yards.Count)];
							int hash = prefab.gameObject.name.GetStableHashCode();
							// Put down 5 cm above the ground.
							ZDO soon = ZDOMan.instance.CreateNewZDO(new Vector3(spot.x, ground + 0.05f, spot.y), hash);
							// Persistent so it stays in the saved world; Marker lets later rounds
							// and "remove" find it.
							soon.Persistent = true;
							soon.Type = prefab.m_type;
							soon.Distant = prefab.m_distant;
							soon.SetPrefab(hash);
							soon.SetRotation(Quaternion.Euler(0, (float)turn.NextDouble() * 360, 0));
							soon.Set(Marker, 1);
							here.Placed[index] = soon.m_uid;
							added++;
						}
					}
				}
			}
		}

		if (added > 0 || dropped > 0) {
			Status.Write(string.Format("driftwood: the rivers brought {0} branches near {1} player(s)", added, knew.Count)
				+ (dropped > 0 ? string.Format("; {0} from before at no spot now taken away", dropped) : ""));
		}
	}

	// The ground at the spot (the loaded zone's, when it's loaded), and whether it's above the water; false
	// too where something solid stands over it.
	static bool Ground(Vector2 spot, float shore, out float ground) {
		Vector3 probe = new Vector3(spot.x, 0, spot.y);
		ground = WorldGenerator.instance.GetHeight(spot.x, spot.y);
		ZoneSystem realm = ZoneSystem.instance;
		// A loaded zone gives the real ground, with any changes made to it; otherwise the
		// generator's height is used.
		if (realm.IsZoneLoaded(probe) && realm.GetGroundHeight(probe, out float had)) {
			ground = had;
			probe.y = had;
			// Something solid more than 30 cm over the ground means the spot is covered.
			if (realm.GetSolidHeight(probe, out float top, 1000) && top > had + 0.3f) {
				return false;
			}
		}

		return ground >= shore;
	}
}
