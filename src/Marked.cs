/*
 * Finds every object in ZDOMan's table whose int under the given marker key is 1, and can destroy
 * them all after claiming them for this session, reporting how many there were.
 */
using System.Linq;
using HarmonyLib;

namespace Dalvavo {
  // The active copies of a saved spawn, found by the marker it stamped on itself.
  internal static class Marked {
    private static readonly AccessTools.FieldRef<ZDOMan, System.Collections.Generic.Dictionary<ZDOID, ZDO>> objects =
      AccessTools.FieldRefAccess<ZDOMan, System.Collections.Generic.Dictionary<ZDOID, ZDO>>("m_objectsByID");

    internal static System.Collections.Generic.List<ZDO> All(int marker) {
      // Without a ZDOMan instance the result is an empty list, so Remove destroys nothing and
      // returns 0.
      if (ZDOMan.instance == null) return new System.Collections.Generic.List<ZDO>();
      return objects(ZDOMan.instance).Values.Where(z => z.GetInt(marker) == 1).ToList();
    }

    internal static int Remove(int marker) {
      var found = All(marker);
      foreach (var z in found) { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
      return found.Count;
    }
  }
}
