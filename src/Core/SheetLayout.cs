using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// Where everything sits on a published sheet (sheet feet), stored with the sheet's
    /// library item as layoutJson so the sheet can be rebuilt on import.
    /// </summary>
    internal class SheetLayout
    {
        /// <summary>
        /// Null properties are omitted, so optional fields such as label offsets are absent from
        /// layoutJson rather than written as null.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public string SheetNumber { get; set; }
        public string SheetName { get; set; }
        /// <summary>
        /// The lists start empty, not null, so Serialize always writes them, as [] when a sheet has
        /// none.
        /// </summary>
        public List<TypeEntry> ViewportTypes { get; set; } = new List<TypeEntry>();
        public List<Entry> Viewports { get; set; } = new List<Entry>();
        public List<ScheduleEntry> Schedules { get; set; } = new List<ScheduleEntry>();
        public string TitleBlock { get; set; }
        public Box TitleBlockBox { get; set; }
        /// <summary>
        /// Same X, Y, W, H shape as ThumbnailExporter.PaperRect.
        /// </summary>
        public PaperEntry ThumbPaper { get; set; }

        public string Serialize()
        {
            return JsonSerializer.Serialize(this, Options);
        }

        public class TypeEntry
        {
            public string Name { get; set; }
            /// <summary>
            /// Nullable: null means the setting was not recorded, and the field is then left out of
            /// the JSON.
            /// </summary>
            public int? ShowTitle { get; set; }
            public int? ShowExtensionLine { get; set; }
            public string TitleFamily { get; set; }
        }

        public class Entry
        {
            public string ViewName { get; set; }
            /// <summary>
            /// Viewport centre on the sheet, in sheet feet.
            /// </summary>
            public double Cx { get; set; }
            public double Cy { get; set; }
            public string Kind { get; set; }
            public string ViewportType { get; set; }
            public double? LabelOffsetX { get; set; }
            public double? LabelOffsetY { get; set; }
            public double? LabelLineLength { get; set; }
            public string Rotation { get; set; }
            public string DetailNumber { get; set; }
        }

        public class ScheduleEntry
        {
            public string ScheduleName { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
        }

        public class Box
        {
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
        }

        public class PaperEntry
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double W { get; set; }
            public double H { get; set; }
        }
    }
}
