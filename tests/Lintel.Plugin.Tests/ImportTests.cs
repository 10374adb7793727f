/*
 * Tests the import side of the bridge. The installFamily and importDetail actions take a staged
 * file's path in their payload and load it into another open project. A family is exported from a
 * source project and installed into Target once. A detail container staged from the Office model
 * is imported with its elements and a summary of the styles it added. Missing or wrong files
 * answer errors.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lintel.Plugin.Bridge;
using Lintel.Plugin.Core;
using Xunit;

namespace Lintel.Plugin.Tests
{
    public class ImportTests
    {
        // A door family's own file: two types of one parameter.
        private const string Door = """
        { "isFamily": true,
          "parameters": [ { "name": "Width", "storage": "Double", "group": "PG_GEOMETRY" } ],
          "types": [ { "name": "0915 x 2134", "values": { "Width": "3" } }, { "name": "0813 x 2134", "values": { "Width": "2.67" } } ],
          "elements": [ { "class": "Family", "id": 1, "name": "Single Flush", "category": "OST_Doors" } ] }
        """;

        // Another project, already holding the Office detail's filled region type.
        private const string Target = """
        { "title": "Target", "elements": [ { "class": "FilledRegionType", "id": 1, "name": "Concrete" } ] }
        """;

        /// <summary>
        /// A fresh handler with only ImportActions registered is built for every call; the path
        /// travels as the payload's "path".
        /// </summary>
        private static JsonElement Import(UIApplication app, string action, string path)
        {
            var handler = new BridgeHandler();
            ImportActions.Register(handler);
            return Models.Call(handler, app, action, new { path });
        }

        [Fact]
        public void StagedFamilyInstallsIntoAnotherProjectOnce()
        {
            UIApplication source = Models.Open($$"""
            { "title": "Source", "elements": [
              { "class": "Family", "id": 5, "name": "Single Flush", "category": "OST_Doors", "document": {{Door}} },
              { "class": "FamilySymbol", "id": 6, "name": "0915 x 2134", "family": 5, "category": "OST_Doors" },
              { "class": "FamilySymbol", "id": 7, "name": "0813 x 2134", "family": 5, "category": "OST_Doors" } ] }
            """);
            FamilyPublisher.StagedFamily staged = FamilyPublisher.ExportFamilies(source, new long[] { 5 }).Single();
            Assert.True(staged.Succeeded, staged.Error);

            UIApplication target = Models.Open(Target);
            // The staged .rfa comes from the source project's export and is installed into Target.
            JsonElement answer = Import(target, "installFamily", staged.RfaPath);

            Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
            string name = Path.GetFileNameWithoutExtension(staged.RfaPath); // Revit names a loaded family after its file
            // The result gives the loaded name, the category's display name and the type names in
            // ascending order.
            Assert.Equal($$"""{"name":"{{name}}","category":"Doors","types":["0813 x 2134","0915 x 2134"]}""", answer.GetProperty("result").GetRawText());
            Document doc = target.ActiveUIDocument.Document;
            Family family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Single();
            Assert.Equal(name, family.Name);
            Assert.Equal(new[] { "0813 x 2134", "0915 x 2134" },
                new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s => s.Family.Id == family.Id).Select(s => s.Name).OrderBy(n => n));
            // EditFamily opens the loaded family's document, which holds both types.
            Assert.Equal(2, doc.EditFamily(family).FamilyManager.Types.Size);

            // A second install of the same file fails with this message and leaves exactly one
            // family.
            answer = Import(target, "installFamily", staged.RfaPath);
            Assert.Equal("The family could not be loaded (is it already in the model?): " + staged.RfaPath, answer.GetProperty("error").GetString());
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Family)));
        }

        [Fact]
        public void StagedDetailImportsWithItsElementsAndNamesNewStyles()
        {
            DetailPublisher.StagedDetail staged = DetailPublisher.ExportViews(Models.Open(DetailPublishTests.Office), new long[] { 10 }).Single();
            Assert.True(staged.Succeeded, staged.Error);

            UIApplication target = Models.Open(Target);
            JsonElement answer = Import(target, "importDetail", staged.ContainerPath);

            Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
            JsonElement result = answer.GetProperty("result");
            JsonElement row = result.GetProperty("rows").EnumerateArray().Single();
            // The row reports the view name, success, 4 copied and 0 failed, matching the export's
            // four elements.
            Assert.Equal(("Wall Section A", true, 4, 0), (row.GetProperty("name").GetString(), row.GetProperty("succeeded").GetBoolean(),
                row.GetProperty("elementsCopied").GetInt32(), row.GetProperty("elementsFailed").GetInt32()));
            // newStyles joins entries with "; ", each a count, a kind and names in parentheses.
            // Concrete is absent because Target already holds that filled region type.
            Assert.Equal("1 text style (Arial 2.5mm); 1 line pattern (Dash); 1 detail item type (Anchor Bolt : M12)", result.GetProperty("newStyles").GetString());

            Document doc = target.ActiveUIDocument.Document;
            ViewDrafting view = DetailTransferUtils.CollectDraftingViews(doc).Single();
            Assert.Equal(new[] { "FIRE STOP", "SEALANT" },
                new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>().Select(n => n.Text).OrderBy(t => t));
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType))); // the held one was used
        }

        [Fact]
        public void MissingOrWrongFilesAnswerErrors()
        {
            UIApplication target = Models.Open(Target);
            string missing = Path.Combine(Models.Home, "gone.rfa");
            Assert.Equal("No file at: " + missing, Import(target, "installFamily", missing).GetProperty("error").GetString());
            // A null path gives "No file at: " with nothing after it.
            Assert.Equal("No file at: ", Import(target, "importDetail", null).GetProperty("error").GetString());
            string rfa = Models.Write(Door, ".rfa");
            JsonElement answer = Import(target, "importDetail", rfa);
            Assert.False(answer.GetProperty("ok").GetBoolean());
            // A family file handed to importDetail is refused as not a detail container.
            Assert.Equal("Not a detail container: " + rfa, answer.GetProperty("error").GetString());
        }
    }
}
