/*
 * Tests DetailPublisher, which stages views of the open document as detail packages. ExportViews
 * returns one StagedDetail per requested view id. Each carries a container file path, a square
 * thumbnail, extracted text, a fingerprint and copy counts, or an Error instead. A drafting view's
 * elements are copied into the container with their per-element graphic overrides. A section is
 * converted into a drafting view, and a floor plan is refused. ImportTests reuses the Office model
 * to import a staged container into another project.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lintel.Plugin.Core;
using Xunit;

namespace Lintel.Plugin.Tests
{
    public class DetailPublishTests
    {
        // A drafting view (two notes, a detail component overridden only in cut line, background and
        // transparency, a filled region drawn with an overridden pattern), a section measured against a
        // wall, and a floor plan.
        internal const string Office = """
        {
          "title": "Office", "activeView": 10,
          "elements": [
            { "class": "ViewFamilyType", "id": 1, "name": "Drafting View", "family": "Drafting" },
            { "class": "ViewDrafting", "id": 10, "name": "Wall Section A", "scale": 10,
              "overrides": { "13": { "fillPattern": 20, "lineWeight": 5 },
                             "17": { "cutLinePattern": 21, "backPattern": 22, "transparency": 40 } } },
            { "class": "TextNoteType", "id": 12, "name": "Arial 2.5mm" },
            { "class": "TextNote", "id": 11, "view": 10, "type": 12, "text": "FIRE STOP", "box": [0, 0, 4, 1] },
            { "class": "TextNote", "id": 14, "view": 10, "type": 12, "text": "SEALANT", "box": [0, 2, 4, 3] },
            { "class": "Family", "id": 15, "name": "Anchor Bolt", "category": "OST_DetailComponents" },
            { "class": "FamilySymbol", "id": 16, "name": "M12", "family": 15, "category": "OST_DetailComponents" },
            { "class": "FamilyInstance", "id": 17, "view": 10, "type": 16, "category": "OST_DetailComponents", "box": [5, 5, 6, 8] },
            { "class": "FilledRegionType", "id": 18, "name": "Concrete" },
            { "class": "FilledRegion", "id": 13, "view": 10, "type": 18, "category": "OST_DetailComponents", "box": [0, 4, 8, 8] },
            { "class": "FillPatternElement", "id": 20, "name": "Diagonal Up" },
            { "class": "LinePatternElement", "id": 21, "name": "Dash" },
            { "class": "FillPatternElement", "id": 22, "name": "Crosshatch" },
            { "class": "View", "id": 30, "name": "Section 1", "viewType": "Section" },
            { "class": "Element", "id": 31, "name": "Wall", "category": "OST_Walls", "box": [0, 0, 0, 10, 1, 3] },
            { "class": "Dimension", "id": 32, "view": 30, "refs": [31], "box": [0, -1, 10, -0.5] },
            { "class": "TextNote", "id": 33, "view": 30, "type": 12, "text": "PARAPET", "box": [2, 4, 6, 5] },
            { "class": "View", "id": 40, "name": "Level 1", "viewType": "FloorPlan" }
          ]
        }
        """;

        [Fact]
        public void DraftingViewStagesContainerThumbnailTextAndStableFingerprint()
        {
            UIApplication app = Models.Open(Office);
            // View ids go in as longs; one id yields one StagedDetail.
            DetailPublisher.StagedDetail staged = DetailPublisher.ExportViews(app, new long[] { 10 }).Single();

            Assert.True(staged.Succeeded, staged.Error);
            // Four matches view 10's elements: notes 11 and 14, component 17 and region 13.
            Assert.Equal(4, staged.Copy.ElementsCopied);
            // The container is reopened from disk, so the assertions see what was written to the
            // file.
            Document container = new Application().OpenDocumentFile(staged.ContainerPath);
            ViewDrafting view = DetailTransferUtils.CollectDraftingViews(container).Single();
            Assert.Equal("Wall Section A", view.Name);
            var held = new FilteredElementCollector(container, view.Id).ToList();
            Assert.Equal(new[] { "FIRE STOP", "SEALANT" }, held.OfType<TextNote>().Select(n => n.Text).OrderBy(t => t));
            FamilyInstance component = held.OfType<FamilyInstance>().Single();
            // Describe joins key:value pairs with semicolons and resolves pattern ids to names in
            // the container. Component 17's cutLinePattern 21 becomes Dash and backPattern 22
            // becomes Crosshatch; transparency 40 stays a number.
            Assert.Equal("cutlinepattern:Dash;backfill:Crosshatch;transparency:40",
                ElementOverrideTransfer.Describe(view.GetElementOverrides(component.Id), container));
            FilledRegion region = held.OfType<FilledRegion>().Single();
            // Region 13's lineWeight 5 and fillPattern 20 come out as weight then fill. The order
            // comes from Describe, not from the JSON's order.
            Assert.Equal("weight:5;fill:Diagonal Up", ElementOverrideTransfer.Describe(view.GetElementOverrides(region.Id), container));

            using (var thumb = Image.FromFile(staged.ThumbPath))
                Assert.Equal(thumb.Width, thumb.Height);
            Assert.Contains("text: FIRE STOP", staged.ExtractedText);
            // Each text line is prefixed by its kind. A component is shown as family name and
            // symbol name joined by " : ".
            Assert.Contains("component: Anchor Bolt : M12", staged.ExtractedText);
            Assert.NotNull(staged.Fingerprint);
            // A second export of the same view gives an equal fingerprint, so two runs over
            // unchanged content agree.
            Assert.Equal(staged.Fingerprint, DetailPublisher.ExportViews(app, new long[] { 10 }).Single().Fingerprint);
        }

        [Fact]
        public void SelectedSectionIsListedAndConvertsShedingItsModelDimension()
        {
            UIApplication app = Models.Open(Office);
            // Selecting section 30 is what makes its listing row report selected true.
            app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(30) });
            string listed = System.Text.Json.JsonSerializer.Serialize(DetailPublisher.ListPublishableViews(app.ActiveUIDocument));
            // Section 1 has no scale in the model and lists with scale 100 and type "section".
            Assert.Contains("\"name\":\"Section 1\",\"scale\":100,\"type\":\"section\",\"selected\":true", listed);

            DetailPublisher.StagedDetail staged = DetailPublisher.ExportViews(app, new long[] { 30 }).Single();

            Assert.True(staged.Succeeded, staged.Error);
            // ConvertedFromLiveView marks the conversion path. ModelDimensions counts dimension
            // 32, whose only reference is wall 31.
            Assert.True(staged.ConvertedFromLiveView);
            Assert.Equal(1, staged.ModelDimensions);
            Document container = new Application().OpenDocumentFile(staged.ContainerPath);
            ViewDrafting view = DetailTransferUtils.CollectDraftingViews(container).Single();
            // The converted drafting view takes the source name plus " (Drafting)".
            Assert.Equal("Section 1 (Drafting)", view.Name);
            var held = new FilteredElementCollector(container, view.Id).ToList();
            Assert.Single(held.OfType<ImportInstance>());
            Assert.Equal("PARAPET", held.OfType<TextNote>().Single().Text);
            // The converted view holds one ImportInstance and the carried-over note, while the
            // model dimension is dropped.
            Assert.Empty(held.OfType<Dimension>());
        }

        [Fact]
        public void FloorPlanIsRefused()
        {
            UIApplication app = Models.Open(Office);
            DetailPublisher.StagedDetail staged = DetailPublisher.ExportViews(app, new long[] { 40 }).Single();
            // The refusal names the view in quotes and gives its view type.
            Assert.Equal("\"Level 1\" is a FloorPlan view. Bimvault converts section, detail, and elevation views.", staged.Error);
            // A refused view gets no container path.
            Assert.Null(staged.ContainerPath);
        }
    }
}
