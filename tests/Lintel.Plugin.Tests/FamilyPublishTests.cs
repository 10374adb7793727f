/*
 * Tests FamilyPublisher, which lists the loadable families of a project and stages each requested
 * one. Staging saves the family's .rfa and reads per-type parameter values with their
 * classification and group. It also names the host type, raises health flags and renders
 * thumbnails. Results come back in request order, one per id, and an id that is not a family gets
 * an error entry. The debugRenderFamily bridge action is also checked: it renders an .rfa at a
 * fixed size or refuses a bad path.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lintel.Plugin.Bridge;
using Lintel.Plugin.Core;
using Xunit;

namespace Lintel.Plugin.Tests
{
    public class FamilyPublishTests
    {
        // A wall-hosted bracket in two sizes, its 3D view showing a body and an imported DWG.
        private const string Bracket = """
        { "isFamily": true,
          "parameters": [ { "name": "Width", "storage": "Double", "group": "PG_GEOMETRY" },
                          { "name": "Depth", "storage": "Double", "group": "PG_GEOMETRY", "formula": "Width / 2" } ],
          "types": [ { "name": "600", "values": { "Width": "2", "Depth": "1" } },
                     { "name": "900", "values": { "Width": "3", "Depth": "1.5" } } ],
          "elements": [
            { "class": "Family", "id": 1, "category": "OST_GenericModel", "params": { "HOST_GENERIC_PARAM": "1" } },
            { "class": "View3D", "id": 2, "name": "{3D}" },
            { "class": "Element", "id": 3, "category": "OST_GenericModel", "box": [0, 0, 0, 2, 1, 1] },
            { "class": "ImportInstance", "id": 4, "box": [0, 0, 0, 1, 1, 1] } ] }
        """;

        // The bracket, a work-plane sign whose family has no view to render, and an in-place family.
        private const string Project = $$"""
        { "elements": [
            { "class": "Family", "id": 5, "name": "Shelf Bracket", "category": "OST_GenericModel", "document": {{Bracket}} },
            { "class": "FamilySymbol", "id": 6, "name": "600", "family": 5, "category": "OST_GenericModel" },
            { "class": "FamilySymbol", "id": 7, "name": "900", "family": 5, "category": "OST_GenericModel" },
            { "class": "Family", "id": 8, "name": "Sign", "category": "OST_GenericModel", "placement": "WorkPlaneBased",
              "document": { "isFamily": true, "types": [ { "name": "A" } ],
                            "elements": [ { "class": "Family", "id": 1, "placement": "WorkPlaneBased" } ] } },
            { "class": "FamilySymbol", "id": 9, "name": "A", "family": 8, "category": "OST_GenericModel" },
            { "class": "Family", "id": 10, "name": "Site Wall", "category": "OST_Walls", "inPlace": true } ] }
        """;

        [Fact]
        public void FamiliesAreListedAndStageRfaParametersHostThumbnailsAndFlags()
        {
            UIApplication app = Models.Open(Project);
            app.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(7) });
            // In-place Site Wall is left out of the listing. Selecting symbol 7 marks its family 5
            // as selected, the category appears by display name, and symbolCount counts the
            // family's FamilySymbols.
            Assert.Equal("{\"families\":[{\"id\":5,\"name\":\"Shelf Bracket\",\"category\":\"Generic Models\",\"symbolCount\":2,\"selected\":true},"
                + "{\"id\":8,\"name\":\"Sign\",\"category\":\"Generic Models\",\"symbolCount\":1,\"selected\":false}]}",
                JsonSerializer.Serialize(FamilyPublisher.ListPublishableFamilies(app.ActiveUIDocument)));

            // Id 6 is a FamilySymbol, not a Family, so the third entry is an error; entries follow
            // the order of the ids.
            var staged = FamilyPublisher.ExportFamilies(app, new long[] { 5, 8, 6 });

            FamilyPublisher.StagedFamily bracket = staged[0], sign = staged[1];
            Assert.True(bracket.Succeeded, bracket.Error);
            Document rfa = new Application().OpenDocumentFile(bracket.RfaPath);
            Assert.True(rfa.IsFamilyDocument);
            Assert.Equal(new[] { "600", "900" }, rfa.FamilyManager.Types.Cast<FamilyType>().Select(t => t.Name));
            // ContentSize equals the saved .rfa's length on disk.
            Assert.Equal(new FileInfo(bracket.RfaPath).Length, bracket.ContentSize);
            // There is one row per type per parameter, grouped by type. Depth has a formula and is
            // classed "formula"; Width has only a value and is classed "custom".
            Assert.Equal(new[] { "600 Width=2 custom", "600 Depth=1 formula", "900 Width=3 custom", "900 Depth=1.5 formula" },
                bracket.Parameters.Select(p => $"{p.TypeName} {p.Name}={p.Value} {p.Classification}"));
            // The group PG_GEOMETRY is reported by its display name "Dimensions".
            Assert.All(bracket.Parameters, p => Assert.Equal("Dimensions", p.Group));
            // HOST_GENERIC_PARAM "1" on the family element yields "Wall-based".
            Assert.Equal("Wall-based", bracket.Host);
            // ImportInstance 4 inside the family raises the single flag "imported-cad".
            Assert.Equal(new[] { "imported-cad" }, bracket.HealthFlags);
            Assert.Equal(new[] { "600", "900" }, bracket.TypeThumbPaths.Keys.OrderBy(k => k));
            Assert.All(bracket.TypeThumbPaths.Values.Append(bracket.ThumbPath), p => Assert.True(File.Exists(p), p));
            // The two types render to two distinct thumbnail files.
            Assert.Equal(2, bracket.TypeThumbPaths.Values.Distinct().Count());
            using (var thumb = Image.FromFile(bracket.ThumbPath))
                Assert.Equal(thumb.Width, thumb.Height);

            // Nothing to render: the type's API preview stands in; one type has no per-type thumbs.
            Assert.True(sign.Succeeded, sign.Error);
            // The family placement WorkPlaneBased maps to "Work plane-based".
            Assert.Equal("Work plane-based", sign.Host);
            Assert.Empty(sign.HealthFlags);
            Assert.Empty(sign.TypeThumbPaths);
            Assert.True(File.Exists(sign.ThumbPath));

            // This is the entry for symbol id 6.
            Assert.Equal("Family not found in the active document.", staged[2].Error);
        }

        [Fact]
        public void DebugRenderFamilyRendersAnRfaAndRefusesAMissingPath()
        {
            var handler = new BridgeHandler();
            DebugActions.Register(handler);
            var app = new UIApplication(new Application());

            // Models.Write saves the Bracket JSON as an .rfa and returns its path, which the
            // action reads from the payload.
            JsonElement answer = Models.Call(handler, app, "debugRenderFamily", new { path = Models.Write(Bracket, ".rfa") });

            Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
            JsonElement result = answer.GetProperty("result");
            // The dimensions string matches the rendered file's size, 1600 by 800.
            Assert.Equal("1600x800", result.GetProperty("dimensions").GetString());
            using (var image = Image.FromFile(result.GetProperty("thumbnail").GetString()))
                Assert.Equal(new Size(1600, 800), image.Size);

            string missing = Path.Combine(Models.Home, "missing.rfa");
            answer = Models.Call(handler, app, "debugRenderFamily", new { path = missing });
            Assert.False(answer.GetProperty("ok").GetBoolean());
            // A path with no file is refused, and the message echoes the path.
            Assert.Equal("Payload needs a valid .rfa 'path'. Got: " + missing, answer.GetProperty("error").GetString());
        }
    }
}
