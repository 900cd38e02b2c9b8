using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Dalvavo
{
	/// <summary>
	/// Over a drained cofferdam, a flat lid drawn with the material Valheim's ships use to keep
	/// water out of their hulls, so the game's water isn't drawn inside the dry pit.
	///
	/// The cover is one quad per run of a grid row, and adjacent rows whose runs have the same end
	/// points merge into one. No collider.
	///
	/// Off under NorgerWater.
	/// </summary>
	internal static class WaterMask
	{
		/// <summary>The ship prefabs, and the child under each whose renderer carries the mask.</summary>
		private static readonly (string Prefab, string Part)[] ships =
		{
			( "VikingShip" , "ship/visual/watermask" ),
			( "Karve" , "ship/visual_new/watermask_waternmask" ),
		};

		internal static ConfigEntry<bool> Enabled;

		/// <summary>Set by 'dalvavo mask' for this game (null: the config).</summary>
		private static bool? held;
		private static bool far;
		private static bool show;
		private static bool failed;
		/// <summary>
		/// The lid sits this far above the enclosure's High, e.g. at 30.05 for a High of 30.
		/// </summary>
		private const float Over = 0.05f;

		private const string Usage = "dalvavo mask [on | off | far | show | plane]: the game's water hidden over drained cofferdams, in your game until you leave the world: on (only while their zones are loaded), off (to compare), far (past the loaded zones too: the dry hole with no walls), show (the lids drawn see-through orange, again to hide them), plane (the far water plane and the mask, for a report); alone, how each one stands";

		/// <summary>Taken from a ship prefab's mask renderer.</summary>
		private static Material mask;

		private static Material shown;
		private static string found;
		/// <summary>
		/// The layer of the ship's mask object; each lid is put on the same layer.
		/// </summary>
		private static int layer;
		private static int dressing;
		private static bool? crest;

		/// <summary>NorgerWater is loaded: no lids.</summary>
		private static bool Crest => crest ??= Chainloader.PluginInfos.ContainsKey( "com.norger.valheim.water" );

		internal static void Bind( ConfigFile config ) => Enabled = config.Bind(
			"Cofferdams" ,
			"WaterMask" ,
			true ,
			"Client: over a drained cofferdam, hide the game's water with the mask Valheim's own ships " +
			"use to keep it out of their hulls, so the pit seen from past 128 m (where Valheim draws " +
			"its far water at the sea's level) shows its bed inside its walls instead of water. Only " +
			"while the pit is dry and its zones are loaded. Each player's own (the server doesn't share " +
			"it); off under NorgerWater." );

		/// <summary>A lid per enclosure in the world, by its id.</summary>
		private static readonly Dictionary<int , Lid> lids = new();

		internal static void Sync( Cofferdams.Enclosure[] live )
		{
			// In batch mode nothing is drawn, so no lids are kept.
			if( Application.isBatchMode )
				return;

			foreach( var e in live )
			{
				// A changed enclosure keeps its lid entry but loses its objects, so Show rebuilds
				// it from the new shape.
				if( !lids.TryGetValue( e.Id , out var lid ) )
					lids[e.Id] = lid = new Lid();
				else if( !Same( lid.E , e ) )
					Drop( lid );

				lid.E = e;
			}

			// The ids are copied to a list first, because the dictionary is changed inside the
			// loop.
			foreach( var id in lids.Keys.Where( id => !live.Any( e => e.Id == id ) ).ToList() )
			{
				Drop( lids[id] );
				lids.Remove( id );
			}

			Show();
		}

		/// <summary>Builds, dresses and turns each lid on or off as its enclosure stands.</summary>
		internal static void Show()
		{
			// After an error this stays off until Clear resets failed when the world is left.
			if( lids.Count == 0 || failed )
				return;

			try
			{
				foreach( var lid in lids.Values )
				{
					var state = Off( lid.E );
					var on = state == null;
					// A lid is built only when it is to be drawn. Once built, it is kept while off
					// and only its renderer is disabled.
					if( on && lid.Root == null )
						Build( lid );
					if( lid.Root == null )
						continue;

					// Dressed lags dressing after a build, a 'show' toggle or Clear, so the
					// materials are set again.
					if( on && lid.Dressed != dressing )
						Dress( lid );
					if( lid.Renderer.enabled != on )
						lid.Renderer.enabled = on;
				}
			}
			catch( Exception ex )
			{
				// Every lid loses its objects, and Show does nothing more until Clear.
				failed = true;
				foreach( var lid in lids.Values )
					Drop( lid );
				Status.Write( "water mask: off until the world is left, after an error (" + ex.GetBaseException().Message + ")" );
			}
		}

		/// <summary>Left the world: the lids' own meshes and renderers, and what was found in it.</summary>
		internal static void Clear()
		{
			foreach( var lid in lids.Values )
				Drop( lid );
			lids.Clear();
			mask = null;
			found = null;
			held = null;
			failed = false;
			show = false;
			far = false;
			// Makes any lid dressed before this count as out of date.
			dressing++;
		}

		/// <summary>Why the lid isn't drawn, or null when it is.</summary>
		private static string Off( Cofferdams.Enclosure e )
		{
			if( failed )
				return "an error took the lids away (Dalvavo-stream.txt)";
			// A 'dalvavo mask' choice in this game overrides the config.
			if( !( held ?? Enabled.Value ) )
				return held == false ? "the mask is off in this game (`dalvavo mask on`)" : "[Cofferdams] WaterMask is off";
			if( Crest )
				return "NorgerWater draws the sea";
			// With 'show', a lid is drawn even without the ship's mask, with the see-through
			// material only.
			if( Mask() == null && !show )
				return "no ship's mask to lay";
			if( !e.Sealed )
				return "breached: it refills";
			if( !Cofferdams.Drained( e ) )
				return "draining";
			if( !far && !Loaded( e ) )
				return "its zones aren't all loaded (its walls aren't drawn either)";

			return null;
		}

		/// <summary>Every zone the enclosure's bounding box covers is loaded.</summary>
		private static bool Loaded( Cofferdams.Enclosure e )
		{
			var zones = ZoneSystem.instance;
			if( zones == null )
				return false;

			// The zones of the bounding box's two opposite corners bound the loop.
			var min = ZoneSystem.GetZone( new Vector3( e.X0 , 0 , e.Z0 ) );
			var max = ZoneSystem.GetZone( new Vector3( e.MaxX , 0 , e.MaxZ ) );
			for( var zx = min.x ; zx <= max.x ; zx++ )
				for( var zy = min.y ; zy <= max.y ; zy++ )
					if( !zones.IsZoneLoaded( new Vector2s( zx , zy ) ) )
						return false;

			return true;
		}

		/// <summary>The same enclosure: the same corner, size, height and cells.</summary>
		private static bool Same( Cofferdams.Enclosure a , Cofferdams.Enclosure b )
		{
			// Both Inside arrays have W*H entries once the sizes match, so the loop below stays in
			// range.
			if( a == null || a.X0 != b.X0 || a.Z0 != b.Z0 || a.W != b.W || a.H != b.H || a.High != b.High )
				return false;
			if( ReferenceEquals( a.Inside , b.Inside ) )
				return true;
			for( var i = 0 ; i < a.Inside.Length ; i++ )
				if( a.Inside[i] != b.Inside[i] )
					return false;
			return true;
		}

		/// <summary>Looked for once, when the scene is up.</summary>
		private static Material Mask()
		{
			// found is set by Find whether or not a mask turns up, so the search runs once per
			// world until Clear.
			if( found == null && ZNetScene.instance != null )
				Find();

			return mask;
		}

		/// <summary>The ships' mask material, and the layer of the object it was found on.</summary>
		internal static Material ShipMask( out int maskLayer )
		{
			var material = Mask();
			maskLayer = layer;
			return material;
		}

		private static void Find()
		{
			var rejected = new List<string>();
			foreach( var (prefab, part) in ships )
			{
				var root = ZNetScene.instance.GetPrefab( prefab );
				var child = root != null ? root.transform.Find( part ) : null;
				var renderer = child != null ? child.GetComponent<Renderer>() : null;
				var material = renderer != null ? renderer.sharedMaterial : null;
				if( material == null || material.shader == null )
				{
					rejected.Add( prefab + " has no " + part );
					continue;
				}

				// In Unity lower queues draw first, so a mask that is taken always draws before
				// anything queued at 2900 or later.
				if( material.shader.name != "Custom/WaterMask" || material.renderQueue >= 2900 )
				{
					rejected.Add( $"{prefab}'s {part} is {material.shader.name} at queue {material.renderQueue}" );
					continue;
				}

				mask = material;
				layer = child.gameObject.layer;
				found = $"from {prefab} ({material.shader.name}, queue {material.renderQueue})";
				Status.Write( "water mask: " + found );
				return;
			}

			found = "not found: " + string.Join( "; " , rejected );
			Status.Write( "water mask: " + found + "; drained cofferdams seen from past 128 m show the far water as before" );
		}

		private static void Build( Lid lid )
		{
			Drop( lid );

			var e = lid.E;
			lid.Mesh = Cover( e , out lid.Rectangles );
			lid.Root = new GameObject( $"Dalvavo mask {e.Id}" )
			{
				layer = layer,
			};
			// The mesh is built in local metres from the enclosure's corner, so the lid is placed
			// at that corner.
			lid.Root.transform.SetPositionAndRotation( new Vector3( e.X0 , e.High + Over , e.Z0 ) , Quaternion.identity );
			lid.Root.AddComponent<MeshFilter>().sharedMesh = lid.Mesh;
			lid.Renderer = lid.Root.AddComponent<MeshRenderer>();
			lid.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			lid.Renderer.receiveShadows = false;
			lid.Renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
			lid.Renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
			lid.Renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
			// Hidden until Show decides; Dressed at -1 forces Dress the first time it is turned
			// on.
			lid.Renderer.enabled = false;
			lid.Dressed = -1;
		}

		private static void Dress( Lid lid )
		{
			lid.Dressed = dressing;
			var materials = new List<Material>( 2 );
			if( mask != null )
				materials.Add( mask );
			// 'dalvavo show': the lid drawn see-through as well.
			if( show && shown != null )
				materials.Add( shown );
			// The array can be empty when there is no mask and no see-through material; the lid
			// then draws nothing.
			lid.Renderer.sharedMaterials = materials.ToArray();
		}

		private static void Drop( Lid lid )
		{
			// A mesh made with new Mesh is not freed with its GameObject in Unity, so it is
			// destroyed as well.
			if( lid.Root != null )
				Object.Destroy( lid.Root );
			if( lid.Mesh != null )
				Object.Destroy( lid.Mesh );

			lid.Root = null;
			lid.Renderer = null;
			lid.Mesh = null;
			lid.Rectangles = 0;
		}

		/// <summary>
		/// One quad per run of a grid row, adjacent rows whose runs have the same end points
		/// merged into one.
		/// </summary>
		private static Mesh Cover( Cofferdams.Enclosure e , out int rectangles )
		{
			// The interior cells, widened by one cell on every side.
			var fit = new bool[e.W * e.H];
			// Each interior cell marks itself and its eight neighbours, clamped to the grid: a
			// lone cell at (5, 5) marks cells 4 to 6 on both axes.
			for( var j = 0 ; j < e.H ; j++ )
				for( var i = 0 ; i < e.W ; i++ )
					if( e.Inside[j * e.W + i] )
						for( var y = Math.Max( 0 , j - 1 ) ; y <= Math.Min( e.H - 1 , j + 1 ) ; y++ )
							for( var x = Math.Max( 0 , i - 1 ) ; x <= Math.Min( e.W - 1 , i + 1 ) ; x++ )
								fit[y * e.W + x] = true;

			var points = new List<Vector3>();
			var triangles = new List<int>();

			// j spans one past every row, with the interval after the last row empty: a run still
			// open down the grid's lowest row has to close there too.
			var open = new Dictionary<(int A, int B), int>();
			var close = new Dictionary<(int A, int B), int>();
			// open maps each run's end points to the row it started on. A run with the same end
			// points as one in the row above keeps that start; an open run not met again closes at
			// row j.
			for( var j = 0 ; j <= e.H ; j++ )
			{
				// After the swap this holds the previous row's runs, which were already closed or
				// carried forward.
				close.Clear();
				// On the extra pass j equals H, so no runs are found and every open run closes.
				for( var i = 0 ; j < e.H && i < e.W ; i++ )
				{
					if( !fit[j * e.W + i] )
						continue;

					var a = i;
					while( i + 1 < e.W && fit[j * e.W + i + 1] )
						i++;

					close[(a, i)] = open.TryGetValue( (a, i) , out var top ) ? top : j;
				}

				foreach( var run in open )
					if( !close.ContainsKey( run.Key ) )
						Rectangle( points , triangles , run.Key.A , run.Value , run.Key.B + 1 , j );

				( open , close ) = ( close , open );
			}

			rectangles = points.Count / 4;
			var mesh = new Mesh { name = $"Dalvavo mask {e.Id}" };
			// Unity's default 16-bit indices reach only 65535 vertices.
			if( points.Count > 65535 )
				mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			mesh.SetVertices( points );
			mesh.SetNormals( Enumerable.Repeat( Vector3.up , points.Count ).ToList() );
			mesh.SetColors( Enumerable.Repeat( new Color32( 255 , 255 , 255 , 255 ) , points.Count ).ToList() );
			mesh.SetTriangles( triangles , 0 );
			mesh.RecalculateBounds();
			// No CPU copy kept.
			mesh.UploadMeshData( true );

			return mesh;
		}

		private static void Rectangle( List<Vector3> points , List<int> triangles , int a0 , int b0 , int a1 , int b1 )
		{
			// Cells are half a metre: the run of cells 3 to 7 over rows 2 to 4, passed as (3, 2,
			// 8, 5), spans x 1.5 to 4 m and z 1 to 2.5 m.
			var x0 = a0 * 0.5f;
			var z0 = b0 * 0.5f;
			var x1 = a1 * 0.5f;
			var z1 = b1 * 0.5f;
			var at = points.Count;
			points.Add( new Vector3( x0 , 0 , z0 ) );
			points.Add( new Vector3( x0 , 0 , z1 ) );
			points.Add( new Vector3( x1 , 0 , z1 ) );
			points.Add( new Vector3( x1 , 0 , z0 ) );
			triangles.Add( at );
			triangles.Add( at + 1 );
			triangles.Add( at + 2 );
			triangles.Add( at );
			triangles.Add( at + 2 );
			triangles.Add( at + 3 );
		}

		/// <summary>
		/// 'dalvavo mask on', 'off', 'far', 'show' (toggles the see-through lids), 'plane' (a
		/// report on the far water plane and the mask); alone, its state round the player.
		/// </summary>
		internal static string Command( string word , Vector3 at )
		{
			switch( word )
			{
				case "on":
					held = true;
					// 'on' and 'off' both end 'far'; 'far' also turns the mask on.
					far = false;
					break;
				case "off":
					held = false;
					far = false;
					break;
				case "far":
					held = true;
					far = true;
					break;
				case "show":
					show = !show;
					// Bumped so every lid is dressed again with or without the see-through
					// material.
					dressing++;
					if( show && shown == null )
					{
						var shader = Shader.Find( "Sprites/Default" );
						if( shader != null )
							shown = new Material( shader )
							{
								name = "Dalvavo mask (shown)" ,
								color = new Color( 1 , .4f , .1f , .4f ) ,
							};
					}
					break;
				case "plane":
					return Plane( at );
				default:
					return Usage;
				// Its place after default does not matter in a C# switch.
				case "":
					Show();
					return State( at );
			}

			Show();
			return State( at );
		}

		/// <summary>The setting, the mask found, and each enclosure's lid, nearest first.</summary>
		private static string State( Vector3 at )
		{
			var on = held ?? Enabled.Value;
			var text = new StringBuilder( "water mask: " + ( on
				? far
					? "on, past the loaded zones too (`dalvavo mask on`: only while they're loaded)"
					: "on while each one's zones are loaded"
				: held == false ? "off in this game" : "off ([Cofferdams] WaterMask)" ) );

			if( show )
				text.Append( shown != null
					? "; the lids shown see-through orange"
					: "; the lids can't be shown (no Sprites/Default shader)" );

			text.Append( Crest
				? "; NorgerWater draws the sea, so no lids"
				: Mask() != null || found != null ? "; the ships' mask " + found : "; the ships' mask not looked for yet" );

			if( lids.Count == 0 )
				text.Append( "\n  no cofferdams hold the water apart in this game (`dalvavo cofferdam`)" );

			foreach( var lid in lids.Values.OrderBy( l => Flat( at , l.E ) ) )
			{
				var e = lid.E;
				var off = Off( e );
				// Invariant formatting keeps a point as the decimal separator in any culture.
				text.Append( FormattableString.Invariant( $"\n  {e.Id}: ({e.MidX:0}, {e.MidZ:0}), {Flat( at , e ):0} m off, at {e.High + Over:0.00}: " ) );
				if( off == null )
					text.Append( FormattableString.Invariant( $"on ({lid.Rectangles} rectangle{( lid.Rectangles == 1 ? "" : "s" )})" ) );
				else if( off == "draining" )
					text.Append( FormattableString.Invariant( $"off: draining, dry in {Math.Max( 0 , Cofferdams.DryAt( e ) - e.Now ) / Math.Max( e.Rate , .0001f ) / 60:0.0} min" ) );
				else
					text.Append( "off: " + off );
			}

			return text.ToString();
		}

		/// <summary>The flat distance from the point to the enclosure's middle.</summary>
		private static float Flat( Vector3 at , Cofferdams.Enclosure e )
			=> new Vector2( e.MidX - at.x , e.MidZ - at.z ).magnitude;

		/// <summary>A report on the water surface that follows the player, the ships' mask, and
		/// how many lids are on.</summary>
		private static string Plane( Vector3 at )
		{
			var text = new StringBuilder();

			Water around = null;
			var n = 0;
			foreach( var w in Water.Instances )
				if( w != null )
				{
					n++;
					// The surface under a FollowPlayer is taken as the far plane; if there are
					// several, the last one wins.
					if( w.GetComponentInParent<FollowPlayer>() != null )
						around = w;
				}

			text.Append( $"water: {n} of Valheim's water surfaces enabled (the zone sheets round you, and the far plane)" );

			var renderer = around != null ? around.GetComponent<MeshRenderer>() : null;
			if( renderer == null )
				text.Append( "\n  no far plane found (no water surface that follows the player)" );
			else
			{
				var block = new MaterialPropertyBlock();
				renderer.GetPropertyBlock( block );

				var material = renderer.sharedMaterial;
				var transform = around.transform;
				var refPoint = Shader.GetGlobalVector( "_NetRefPos" );

				text.Append( $"\n  far plane: {Path( transform )}, {( renderer.enabled ? "on" : "off" )}{( renderer.isVisible ? ", in view" : "" )}" );
				text.Append( material != null
					? $", material {material.name} ({( material.shader != null ? material.shader.name : "no shader" )}, queue {material.renderQueue})"
					: ", no material" );
				text.Append( FormattableString.Invariant( $", _VisibleMaxDistance {block.GetFloat( "_VisibleMaxDistance" ):0} m (none of it drawn nearer the reference point than that, faded in over the 20 m before)" ) );
				text.Append( FormattableString.Invariant( $", at y {transform.position.y:0.00}, scaled {transform.lossyScale.x:0} x {transform.lossyScale.z:0}; reference point (_NetRefPos) ({refPoint.x:0}, {refPoint.z:0}), {new Vector2( refPoint.x - at.x , refPoint.z - at.z ).magnitude:0} m from you" ) );
			}

			var material2 = Mask();
			text.Append( "\n  the ships' mask: " + ( found ?? "not looked for yet (no world)" ) );
			var shader = Shader.Find( "Custom/WaterMask" );
			if( material2 != null )
				text.Append( shader == null
					? "; nothing answers to its name by Shader.Find"
					: shader == material2.shader
						? "; Shader.Find gives the same shader"
						: "; Shader.Find gives another shader of that name (ValheimRAFT's?), which is why it's taken from a ship" );

			text.Append( $"\n  lids: {lids.Count} enclosures, {lids.Values.Count( l => l.Renderer != null && l.Renderer.enabled )} on (`dalvavo mask` for each)" );

			return text.ToString();
		}

		private static string Path( Transform t )
		{
			var text = t.name;
			for( var p = t.parent ; p != null ; p = p.parent )
				text = p.name + "/" + text;
			return text;
		}

		/// <summary>One enclosure's lid: the renderers, and the cover's rectangle count.</summary>
		private sealed class Lid
		{
			/// <summary>
			/// -1 never equals dressing, which starts at 0 and is only incremented.
			/// </summary>
			public int Dressed = -1;
			public Cofferdams.Enclosure E;
			public GameObject Root;
			public MeshRenderer Renderer;
			public Mesh Mesh;
			public int Rectangles;
		}
	}
}
