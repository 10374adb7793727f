using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// The API calls that differ between Revit versions, in one place: element ids
    /// became 64-bit (ElementId.Value) in Revit 2024.
    /// </summary>
    internal static class RevitCompat
    {
        /// <summary>
        /// Extension form, so callers write id.IdValue(); the value stays a 64-bit long with no
        /// narrowing.
        /// </summary>
        internal static long IdValue(this ElementId id)
        {
            return id.Value;
        }

        /// <summary>
        /// Inverse of IdValue: builds an ElementId from a stored long.
        /// </summary>
        internal static ElementId MakeId(long value)
        {
            return new ElementId(value);
        }

        /// <summary>"dark" or "light", as the page and the ribbon icons name it.</summary>
        internal static string CurrentTheme()
        {
            return UIThemeManager.CurrentTheme == UITheme.Dark ? "dark" : "light";
        }
    }
}
