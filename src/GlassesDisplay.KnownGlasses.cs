/*
 * The rest of GlassesDisplay: which monitor names belong to video glasses that show a
 * side-by-side picture.
 */
using System;
using System.Linq;

namespace CalroNia
{
    internal sealed partial class GlassesDisplay
    {
        /// <summary>
        /// Names that video glasses give their display; a monitor whose name contains one of them,
        /// in any case, is taken for glasses.
        /// </summary>
        static readonly string[] GlassesNames = { "XREAL", "Nreal", "Rokid", "VITURE", "RayNeo", "NxtWear" };

        internal static bool KnownGlasses(string monitorName) =>
            !string.IsNullOrEmpty(monitorName) &&
            GlassesNames.Any(name => monitorName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
