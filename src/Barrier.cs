using System;
using System.Collections.Generic;

namespace Dalvavo
{
	/// <summary>A binary min-heap of int items keyed by float.</summary>
	internal sealed class MinHeap
	{
		private float[] keys;
		private int[] items;
		public int Count { get; private set; }

		public MinHeap( int capacity )
		{
			// At least four slots, so doubling in Push always grows the arrays.
			keys = new float[ Math.Max( 4, capacity ) ];
			items = new int[ keys.Length ];
		}

		public void Push( float key, int item )
		{
			if( Count == keys.Length )
			{
				Array.Resize( ref keys, keys.Length * 2 );
				Array.Resize( ref items, items.Length * 2 );
			}

			var i = Count++;
			while( i > 0 )
			{
				var parent = ( i - 1 ) >> 1;
				if( keys[parent] <= key )
					break;

				keys[i] = keys[parent];
				items[i] = items[parent];
				i = parent;
			}

			keys[i] = key;
			items[i] = item;
		}

		/// <summary>
		/// Count must be above zero. The last item is lifted out and sifted down from the root into
		/// the vacated slot.
		/// </summary>
		public int Pop( out float key )
		{
			key = keys[0];
			var item = items[0];
			var last = --Count;
			var lastKey = keys[last];
			var lastItem = items[last];
			var i = 0;
			for( ;; )
			{
				var child = 2 * i + 1;
				if( child >= Count )
					break;
				if( child + 1 < Count && keys[child + 1] < keys[child] )
					child++;
				if( keys[child] >= lastKey )
					break;

				keys[i] = keys[child];
				items[i] = items[child];
				i = child;
			}

			keys[i] = lastKey;
			items[i] = lastItem;
			return item;
		}
	}

	internal static class Barrier
	{
		/// <summary>
		/// Minimax over the 4-connected grid from the seeds: for every cell, the lowest height
		/// that the highest point of a path from a seed to it can have.
		/// <para>With <paramref name="under"/>, no cell takes a level above its own value there.</para>
		/// </summary>
		internal static float[] Minimax( int w , int h , float[] top , IEnumerable<int> seeds , float[] under = null )
		{
			var cells = w * h;
			var level = new float[cells];
			// Cells no path reaches stay at positive infinity.
			for( var i = 0 ; i < cells ; i++ )
				level[i] = float.PositiveInfinity;

			var heap = new MinHeap( 1024 );
			// A seed above its own value in under is never taken, and a repeated seed is pushed
			// only once.
			foreach( var seed in seeds )
				if( top[seed] < level[seed] && ( under == null || top[seed] <= under[seed] ) )
				{
					level[seed] = top[seed];
					heap.Push( top[seed] , seed );
				}

			while( heap.Count > 0 )
			{
				var index = heap.Pop( out var value );
				// A cell is pushed again each time its level drops, so an entry above its current
				// level is stale.
				if( value > level[index] )
					continue;

				var x = index % w;
				var y = index / w;
				for( var side = 0 ; side < 4 ; side++ )
				{
					var nx = x + ( side == 0 ? -1 : side == 1 ? 1 : 0 );
					var ny = y + ( side == 2 ? -1 : side == 3 ? 1 : 0 );
					if( nx < 0 || ny < 0 || nx >= w || ny >= h )
						continue;

					var next = ny * w + nx;
					// A path's highest point so far: from a seed at 1 into a cell of 3 and then
					// one of 2, both take 3.
					var other = Math.Max( value , top[next] );
					if( other < level[next] && ( under == null || other <= under[next] ) )
					{
						level[next] = other;
						heap.Push( other , next );
					}
				}
			}

			return level;
		}
	}
}
