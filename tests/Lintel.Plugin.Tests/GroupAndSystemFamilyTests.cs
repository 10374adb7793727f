/*
 * Tests GroupPublisher and SystemFamilyPublisher. Group types are listed with kind, instance count
 * and member count. Each staged group becomes a container file holding one group with its members
 * and a thumbnail. A detail group lands in a drafting view of its container. A system family type
 * such as a wall type gets a container holding only that type, named as in the source and tagged
 * in ProjectInformation.ClientName.
 */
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
    public class GroupAndSystemFamilyTests
    {
        // A placed model group (desk and chair) beside a column, a detail group of two notes in a
        // drafting view, and a group type never placed.
        private const string Office = """
        { "elements": [
            { "class": "ViewFamilyType", "id": 1, "name": "3D View", "family": "ThreeDimensional" },
            { "class": "GroupType", "id": 20, "name": "Desk Pod", "category": "OST_IOSModelGroups" },
            { "class": "Element", "id": 21, "name": "Desk", "category": "OST_GenericModel", "box": [0, 0, 0, 4, 2, 1] },
            { "class": "Element", "id": 22, "name": "Chair", "category": "OST_GenericModel", "box": [1, 2, 0, 2, 3, 1] },
            { "class": "Group", "id": 23, "type": 20, "members": [21, 22] },
            { "class": "Element", "id": 24, "name": "Column", "category": "OST_GenericModel", "box": [9, 9, 0, 10, 10, 3] },
            { "class": "ViewDrafting", "id": 30, "name": "Details" },
            { "class": "GroupType", "id": 31, "name": "Callout Notes", "category": "OST_IOSDetailGroups" },
            { "class": "TextNoteType", "id": 32, "name": "Arial" },
            { "class": "TextNote", "id": 33, "view": 30, "type": 32, "text": "SEE SPEC", "box": [0, 0, 3, 1] },
            { "class": "TextNote", "id": 34, "view": 30, "type": 32, "text": "VERIFY", "box": [0, 2, 3, 3] },
            { "class": "Group", "id": 35, "view": 30, "type": 31, "members": [33, 34] },
            { "class": "GroupType", "id": 36, "name": "Unplaced", "category": "OST_IOSModelGroups" } ] }
        """;

        [Fact]
        public void ModelAndDetailGroupsStageContainersHoldingTheirMembers()
        {
            UIApplication app = Models.Open(Office);
            app.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(23) });
            // Unplaced type 36 is left out of the listing. Selecting instance 23 marks its type 20
            // as selected, and Callout Notes is listed before Desk Pod although its id is higher.
            Assert.Equal("{\"groups\":[{\"id\":31,\"name\":\"Callout Notes\",\"kind\":\"detailgroup\",\"instances\":1,\"members\":2,\"selected\":false},"
                + "{\"id\":20,\"name\":\"Desk Pod\",\"kind\":\"modelgroup\",\"instances\":1,\"members\":2,\"selected\":true}]}",
                JsonSerializer.Serialize(GroupPublisher.ListPublishableModelGroups(app.ActiveUIDocument)));

            // The ids are GroupType ids; 36 has no placed Group.
            var staged = GroupPublisher.ExportGroups(app, new long[] { 20, 31, 36 });

            GroupPublisher.StagedGroup model = staged[0], detail = staged[1];
            Assert.True(model.Succeeded, model.Error);
            Document container = new Application().OpenDocumentFile(model.ContainerPath);
            Group group = new FilteredElementCollector(container).OfClass(typeof(Group)).Cast<Group>().Single();
            Assert.Equal("Desk Pod", group.Name);
            // The members keep their names after copying into the container.
            Assert.Equal(new[] { "Chair", "Desk" }, group.GetMemberIds().Select(id => container.GetElement(id).Name).OrderBy(n => n));
            // Column 24 stands beside the group but is not a member, so it must not be copied.
            Assert.DoesNotContain(new FilteredElementCollector(container), e => e.Name == "Column");
            Assert.True(File.Exists(model.ThumbPath));
            // The thumbnail's throwaway 3D view does not stay behind in the user's model.
            Assert.Empty(new FilteredElementCollector(app.ActiveUIDocument.Document).OfClass(typeof(View3D)));

            Assert.True(detail.Succeeded, detail.Error);
            // The kind comes from the type's category, OST_IOSDetailGroups.
            Assert.Equal("detailgroup", detail.Kind);
            container = new Application().OpenDocumentFile(detail.ContainerPath);
            ViewDrafting view = new FilteredElementCollector(container).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>().Single();
            var held = new FilteredElementCollector(container, view.Id).ToList();
            // The detail group and both its notes sit in the container's one drafting view.
            Assert.Equal("Callout Notes", held.OfType<Group>().Single().Name);
            Assert.Equal(new[] { "SEE SPEC", "VERIFY" }, held.OfType<TextNote>().Select(n => n.Text).OrderBy(t => t));
            Assert.True(File.Exists(detail.ThumbPath));

            // A type with no instance cannot be staged, and the error says how to make it
            // publishable.
            Assert.Equal("\"Unplaced\" has no placed instance, place the group once, then publish it.", staged[2].Error);
        }

        // Two wall types, one sharing its name with the new container's template wall type; a wall of the first.
        private const string Walls = """
        { "elements": [
            { "class": "HostObjAttributes", "id": 40, "name": "Brick - 300mm", "category": "OST_Walls" },
            { "class": "HostObjAttributes", "id": 41, "name": "Generic - 200mm", "category": "OST_Walls",
              "params": { "ALL_MODEL_MARK": "ours" } },
            { "class": "Element", "id": 42, "name": "Wall", "category": "OST_Walls", "type": 40, "box": [0, 0, 0, 10, 1, 3] } ] }
        """;

        [Fact]
        public void WallTypeStagesAContainerHoldingOnlyItselfUnderItsOwnName()
        {
            UIApplication app = Models.Open(Walls);
            app.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(42) });
            // Wall types come from HostObjAttributes; walls report systemClass 1. Wall 42 is
            // selected, so its type 40 is marked selected.
            Assert.Equal("{\"items\":[{\"id\":40,\"name\":\"Brick - 300mm\",\"category\":\"Walls\",\"systemClass\":1,\"selected\":true},"
                + "{\"id\":41,\"name\":\"Generic - 200mm\",\"category\":\"Walls\",\"systemClass\":1,\"selected\":false}]}",
                JsonSerializer.Serialize(SystemFamilyPublisher.ListPublishableSystemFamilies(app.ActiveUIDocument)));

            // Both types are staged, and the results follow the order of the ids.
            var staged = SystemFamilyPublisher.ExportSystemFamilies(app, new long[] { 40, 41 });

            Assert.All(staged, s => Assert.True(s.Succeeded, s.Error));
            Document brick = new Application().OpenDocumentFile(staged[0].ContainerPath);
            Assert.Equal("Brick - 300mm", new FilteredElementCollector(brick).OfClass(typeof(HostObjAttributes)).Single().Name);
            // The container's ClientName is "lintel-systype:" followed by the type name.
            Assert.Equal("lintel-systype:Brick - 300mm", brick.ProjectInformation.ClientName);
            Assert.True(File.Exists(staged[0].ThumbPath));
            // Same name as the template's: the container holds ours, not the template's.
            Document generic = new Application().OpenDocumentFile(staged[1].ContainerPath);
            // Single proves the container holds only one wall type, even though the template had
            // one of the same name.
            Element type = new FilteredElementCollector(generic).OfClass(typeof(HostObjAttributes)).Single();
            Assert.Equal("Generic - 200mm", type.Name);
            // The mark "ours" is set only on source type 41, so finding it identifies the copied
            // type.
            Assert.Equal("ours", type.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString());
        }
    }
}
