using System.Collections.Generic;

namespace Dalvavo
{
    /// <summary>What grows on the plugin from outside it: an add-on's assembly that is missing, said once each.</summary>
    internal static class Growths
    {
        private static readonly HashSet<string> said = new HashSet<string>();

        /// <summary>Says once that an assembly is missing and what goes without it.</summary>
        internal static void Missing(string assembly, string without)
        {
            lock (said)
            {
                if (!said.Add(assembly + "|" + without)) return;
            }
            Status.Write(assembly + " isn't there (put it beside the plugin): without it, " + without);
        }
    }
}
