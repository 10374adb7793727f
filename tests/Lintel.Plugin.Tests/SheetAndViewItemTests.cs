using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lintel.Plugin.Core;
using Xunit;

namespace Lintel.Plugin.Tests
{
    public class SheetAndViewItemTests
    {
        // A drafting view, a legend, two schedules (one empty), a plan template and a plan; sheet A101 holds
        // a title block, the drafting view, the legend and a schedule; A102 only the plan; A103 only the legend.
        private const string Project = """
        {
          "title": "Office", "activeView": 50,
          "elements": [
            { "class": "ViewFamilyType", "id": 1, "name": "Drafting View", "family": "Drafting" },
            { "class": "TextNoteType", "id": 2, "name": "Arial 2.5mm" },
            { "class": "ViewDrafting", "id": 10, "name": "Eaves Detail", "scale": 5 },
            { "class": "TextNote", "id": 11, "view": 10, "type": 2, "text": "DRIP EDGE", "box": [0, 0, 3, 1] },
            { "class": "View", "id": 20, "name": "Door Legend", "viewType": "Legend", "scale": 50 },
            { "class": "Element", "id": 21, "view": 20, "category": "OST_LegendComponents", "box": [0, 0, 3, 7] },
            { "class": "TextNote", "id": 22, "view": 20, "type": 2, "text": "D1 SINGLE LEAF", "box": [4, 3, 9, 4] },
            { "class": "ViewSchedule", "id": 30, "name": "Door Schedule",
              "fields": [ { "name": "Mark", "heading": "Mark" }, { "name": "Width" }, { "name": "Cost", "hidden": true } ],
              "rows": [ [ "D1", "900" ], [ "D2", "1200" ], [ "D3", "800" ] ] },
            { "class": "ViewSchedule", "id": 31, "name": "Empty Schedule", "fields": [ { "name": "Mark" }, { "name": "Width" } ] },
            { "class": "View", "id": 40, "name": "Plan Template", "viewType": "FloorPlan", "template": true },
            { "class": "View", "id": 41, "name": "Level 1", "viewType": "FloorPlan" },
            { "class": "ViewSheet", "id": 50, "name": "Details", "number": "A101" },
            { "class": "Family", "id": 51, "name": "A1 Title Block", "category": "OST_TitleBlocks" },
            { "class": "FamilySymbol", "id": 52, "name": "A1", "family": 51, "category": "OST_TitleBlocks" },
            { "class": "FamilyInstance", "id": 53, "view": 50, "type": 52, "category": "OST_TitleBlocks", "box": [0, 0, 2.76, 1.95] },
            { "class": "Viewport", "id": 54, "view": 50, "shows": 10, "box": [0.2, 1.0, 1.0, 1.8] },
            { "class": "Viewport", "id": 55, "view": 50, "shows": 20, "box": [1.2, 1.0, 2.0, 1.8] },
            { "class": "ScheduleSheetInstance", "id": 56, "view": 50, "schedule": 30, "point": [0.2, 0.8, 0], "box": [0.2, 0.3, 1.4, 0.8] },
            { "class": "ViewSheet", "id": 60, "name": "Plans", "number": "A102" },
            { "class": "Viewport", "id": 61, "view": 60, "shows": 41, "box": [0.2, 0.2, 1.5, 1.5] },
            { "class": "ViewSheet", "id": 70, "name": "Legends", "number": "A103" },
            { "class": "Viewport", "id": 71, "view": 70, "shows": 20, "box": [0.2, 0.2, 1.0, 1.0] }
          ]
        }
        """;

        /// <summary>
        /// Serializing the list result lets a test compare exact JSON text, so property names,
        /// their order and the selected flag are all pinned down.
        /// </summary>
        private static string Listed(object rows) => JsonSerializer.Serialize(rows);

        [Fact]
        public void LegendStagesContainerWithItsComponentAndNoteAndThumbnail()
        {
            UIApplication app = Models.Open(Project);
            // Only view 20 counts as a legend here; the plan template and plan are FloorPlan views
            // and stay out of this list.
            Assert.Equal("{\"legends\":[{\"id\":20,\"name\":\"Door Legend\",\"type\":\"legend\",\"selected\":false}]}",
                Listed(ViewItemPublisher.ListPublishableLegends(app.ActiveUIDocument)));

            ViewItemPublisher.StagedViewItem staged = ViewItemPublisher.ExportViewItems(app, "legend", new long[] { 20 }).Single();

            Assert.True(staged.Succeeded, staged.Error);
            // Two elements are copied because legend component 21 and text note 22 are the only
            // elements whose view is 20.
            Assert.Equal(2, staged.ElementsCopied);
            Document container = new Application().OpenDocumentFile(staged.ContainerPath);
            View legend = new FilteredElementCollector(container).OfClass(typeof(View)).Cast<View>().Single(v => v.ViewType == ViewType.Legend);
            // A collector scoped to the legend's id returns just the elements owned by that view
            // in the container, not the whole document.
            var held = new FilteredElementCollector(container, legend.Id).ToList();
            Assert.Equal("D1 SINGLE LEAF", held.OfType<TextNote>().Single().Text);
            // The one element that is not a text note must keep its legend-components category,
            // checked by casting the category id value back to BuiltInCategory.
            Assert.Equal(BuiltInCategory.OST_LegendComponents, (BuiltInCategory)held.Single(e => !(e is TextNote)).Category.Id.Value);
            Assert.True(File.Exists(staged.ThumbPath));
            // Extracted text is a set of "kind: value" lines; the note's text shows up under
            // "text".
            Assert.Contains("text: D1 SINGLE LEAF", staged.ExtractedText);
        }

        [Fact]
        public void ScheduleStagesContainerAndTableThumbnailDrawnFromItsCells()
        {
            UIApplication app = Models.Open(Project);
            // Ids 30 and 31 are schedules and 20 is a legend requested as a schedule, so the third
            // result must come back as a failure rather than be dropped.
            var staged = ViewItemPublisher.ExportViewItems(app, "schedule", new long[] { 30, 31, 20 });

            Assert.True(staged[0].Succeeded, staged[0].Error);
            ViewSchedule copy = new FilteredElementCollector(new Application().OpenDocumentFile(staged[0].ContainerPath))
                .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Single();
            Assert.Equal("Door Schedule", copy.Name);
            // Cell indexes are zero-based here: body row 1 is D2 and column 1 is Width, giving
            // "1200".
            Assert.Equal("1200", copy.GetCellText(SectionType.Body, 1, 1));
            // All three fields appear in the text, the hidden Cost included, and the expected line
            // ends are converted to the platform's NewLine so the test passes on any OS.
            Assert.Equal("schedule: Door Schedule\r\nfield: Mark\r\nfield: Width\r\nfield: Cost\r\n".Replace("\r\n", System.Environment.NewLine), staged[0].ExtractedText);
            // Three body rows make the table taller than the same header with none.
            using (var full = Image.FromFile(staged[0].ThumbPath))
            using (var empty = Image.FromFile(staged[1].ThumbPath))
                Assert.True(full.Height > empty.Height, full.Height + " vs " + empty.Height);
            // A wrong-kind id gets an error message and no container path.
            Assert.Equal("Not a schedule in the active document.", staged[2].Error);
            Assert.Null(staged[2].ContainerPath);
        }

        [Fact]
        public void ViewTemplateStagesWithoutThumbnail()
        {
            UIApplication app = Models.Open(Project);
            Assert.Equal("{\"viewTemplates\":[{\"id\":40,\"name\":\"Plan Template\",\"type\":\"floorplan\",\"selected\":false}]}",
                Listed(ViewItemPublisher.ListPublishableViewTemplates(app.ActiveUIDocument)));

            // The kind string "viewtemplate" selects template export, which needs the id to be a
            // template view (40).
            ViewItemPublisher.StagedViewItem staged = ViewItemPublisher.ExportViewItems(app, "viewtemplate", new long[] { 40 }).Single();

            Assert.True(staged.Succeeded, staged.Error);
            View template = new FilteredElementCollector(new Application().OpenDocumentFile(staged.ContainerPath))
                .OfClass(typeof(View)).Cast<View>().Single(v => v.IsTemplate);
            Assert.Equal("Plan Template", template.Name);
            // Templates are staged without a thumbnail, so ThumbPath is null even on success.
            Assert.Null(staged.ThumbPath);
            Assert.Contains("view type: FloorPlan", staged.ExtractedText);
        }

        [Fact]
        public void SheetStagesItsDraftingViewAndAContainerWithLayout()
        {
            UIApplication app = Models.Open(Project);
            // Contains is used because A102 and A103 are listed too; A101 is sheet 50, the
            // project's active view, and is the only one asserted with selected true.
            Assert.Contains("{\"id\":50,\"number\":\"A101\",\"name\":\"Details\",\"draftingViews\":1,\"otherViews\":1,\"selected\":true}",
                Listed(SheetPublisher.ListPublishableSheets(app.ActiveUIDocument)));

            SheetPublisher.StagedSheet staged = SheetPublisher.ExportSheets(app, new long[] { 50 }).Single();

            Assert.True(staged.Succeeded, staged.Error);
            // Sheet 50's only drafting viewport (54) shows view 10, so exactly one detail is
            // staged alongside the sheet.
            DetailPublisher.StagedDetail detail = staged.Details.Single();
            Assert.True(detail.Succeeded, detail.Error);
            Assert.Equal("Eaves Detail", DetailTransferUtils.CollectDraftingViews(new Application().OpenDocumentFile(detail.ContainerPath)).Single().Name);

            // Separately from the detail, the sheet's own container holds the drafting view, the
            // legend and the schedule placed on it.
            Document container = new Application().OpenDocumentFile(staged.ContainerPath);
            var views = new FilteredElementCollector(container).OfClass(typeof(View)).Cast<View>().ToList();
            Assert.Equal("DRIP EDGE", new FilteredElementCollector(container, views.OfType<ViewDrafting>().Single().Id).OfType<TextNote>().Single().Text);
            // The legend view in the container still owns its two elements: the component and the
            // note.
            Assert.Equal(2, new FilteredElementCollector(container, views.Single(v => v.ViewType == ViewType.Legend).Id).Count());
            Assert.Equal("Door Schedule", views.OfType<ViewSchedule>().Single().Name);
            // One drafting view, one legend and one schedule are counted, matching viewports 54
            // and 55 and schedule instance 56.
            Assert.Equal((1, 1, 1), (staged.ViewsCopied, staged.LegendsCopied, staged.SchedulesCopied));

            JsonElement layout = JsonDocument.Parse(staged.LayoutJson).RootElement;
            Assert.Equal("A1 Title Block : A1", layout.GetProperty("titleBlock").GetString());
            // maxX equals the right edge of title block instance 53's box, compared to six decimal
            // places.
            Assert.Equal(2.76, layout.GetProperty("titleBlockBox").GetProperty("maxX").GetDouble(), 6);
            // cx and cy are viewport box centres. Box [0.2, 1.0, 1.0, 1.8] gives (0.6, 1.4), and
            // [1.2, 1.0, 2.0, 1.8] gives (1.6, 1.4). Rounding removes floating-point noise before
            // an exact compare.
            var viewports = layout.GetProperty("viewports").EnumerateArray()
                .Select(v => (v.GetProperty("viewName").GetString(), v.GetProperty("kind").GetString(),
                    System.Math.Round(v.GetProperty("cx").GetDouble(), 6), System.Math.Round(v.GetProperty("cy").GetDouble(), 6)));
            // Ordering by cx keeps the check independent of the order viewports are written to the
            // layout.
            Assert.Equal(new[] { ("Eaves Detail", "drafting", 0.6, 1.4), ("Door Legend", "legend", 1.6, 1.4) }, viewports.OrderBy(v => v.Item3));
            JsonElement schedule = layout.GetProperty("schedules").EnumerateArray().Single();
            // The schedule's x and y come from its placement point [0.2, 0.8], not from the centre
            // of its box.
            Assert.Equal(("Door Schedule", 0.2, 0.8), (schedule.GetProperty("scheduleName").GetString(),
                schedule.GetProperty("x").GetDouble(), schedule.GetProperty("y").GetDouble()));
            // The title block box is 2.76 by 1.95, and the sheet thumbnail is expected to be
            // landscape too.
            using (var thumb = Image.FromFile(staged.ThumbPath))
                Assert.True(thumb.Width > thumb.Height);
        }

        [Fact]
        public void ViewsOnlyStagesOnlyTheDraftingViewAndRefusesASheetWithoutOne()
        {
            UIApplication app = Models.Open(Project);
            // Views-only mode for A101 and for A103, which holds only the legend.
            var staged = SheetPublisher.ExportSheets(app, new long[] { 50, 70 }, viewsOnly: true);

            Assert.True(staged[0].Succeeded, staged[0].Error);
            Assert.Equal("Eaves Detail", staged[0].Details.Single().ViewName);
            Assert.True(staged[0].Details.Single().Succeeded);
            // In views-only mode the sheet gets no container and no layout; only its drafting
            // views are staged as details.
            Assert.Null(staged[0].ContainerPath);
            Assert.Null(staged[0].LayoutJson);
            // A103 is refused here even though its legend could be staged in full mode, because
            // views-only mode needs a drafting view.
            Assert.Equal("No drafting views on this sheet, model views cannot be published from a sheet yet.", staged[1].Error);
        }

        [Fact]
        public void SheetHoldingOnlyAFloorPlanIsRefused()
        {
            UIApplication app = Models.Open(Project);
            SheetPublisher.StagedSheet staged = SheetPublisher.ExportSheets(app, new long[] { 60 }).Single();
            // A102 shows only floor plan 41, which the message reports as one skipped model view;
            // no container or details are produced.
            Assert.Equal("No drafting views, legends, or schedules on this sheet, model views cannot be published from a sheet yet (1 model view skipped).", staged.Error);
            Assert.Null(staged.ContainerPath);
            Assert.Empty(staged.Details);
        }
    }
}
