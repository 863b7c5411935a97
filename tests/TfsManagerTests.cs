/*
 * Checks TfsManager against the in-memory server of the "WorkItems" collection, kept apart from
 * the test-management tests by its own URI. The static constructor declares the "Legend" project
 * with a "Bug" type and the two link type ends before any manager connects. Work items from all
 * tests pile up in that one server, so tests compare against counts taken first or against items
 * they created.
 */
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.Client;
using miriDor.TfsApi;
using Xunit;

namespace BackEnd.Tests
{
    public class TfsManagerTests
    {
        private const string Uri = "http://localhost:8080/tfs/";
        private const string Collection = "WorkItems";
        private readonly TfsManager _manager = new TfsManager(Uri, Collection, "Legend");

        static TfsManagerTests()
        {
            var server = InMemoryServer.For(new System.Uri(Uri + Collection));
            server.DeclareProject("Legend", "Bug");
            server.DeclareLinkTypeEnd("Test Case");
            server.DeclareLinkTypeEnd("Related Link");
        }

        [Fact]
        public void CreateWorkItem_StoresMappedFieldsUnderTheServersNames()
        {
            // Both Author1 and Author2 are expected to be written under server field names,
            // "Assigned To" and "SecondAuthor", which the assertions below read directly.
            var created = _manager.CreateWorkItem(_manager.GetWorkItemType("Bug"), "Crash", new Dictionary<WorkItemField, string>
            {
                {WorkItemField.Author1, "Ann"},
                {WorkItemField.Author2, "Bob"},
                {WorkItemField.Tags, "ui"}
            });

            var stored = _manager.GetWorkItem(created.Id);
            Assert.Same(created, stored);
            Assert.Equal("Crash", stored.Title);
            Assert.Equal("Ann", stored.Fields["Assigned To"].Value);
            Assert.Equal("Bob", stored.Fields["SecondAuthor"].Value);
            Assert.Equal("ui", _manager.GetWorkItemField(stored, WorkItemField.Tags));
            // AssignedTo reads the same "Assigned To" field that Author1 wrote, so it returns
            // "Ann".
            Assert.Equal("Ann", _manager.GetWorkItemField(stored, WorkItemField.AssignedTo));
        }

        [Fact]
        public void UpdateWorkItem_SetsPriorityThatGetWorkItemFieldReadsWithTheTitle()
        {
            var workItem = _manager.CreateWorkItem(_manager.GetWorkItemType("Bug"), "Slow");

            _manager.UpdateWorkItem(workItem, new Dictionary<WorkItemField, string> {{WorkItemField.Priority, "1"}});

            Assert.Equal("1", _manager.GetWorkItemField(workItem, WorkItemField.Priority));
            Assert.Equal("Slow", _manager.GetWorkItemField(workItem, WorkItemField.Title));
        }

        [Fact]
        public void Constructor_FallsBackToLegendForAnUnknownProject()
        {
            var manager = new TfsManager(Uri, Collection, "Unknown");

            // The same object comes back, so both managers resolved the Bug type from the one
            // Legend project.
            Assert.Same(_manager.GetWorkItemType("Bug"), manager.GetWorkItemType("Bug"));
        }

        [Fact]
        public void CreateWorkItem_WithEmptyTitle_ThrowsAndStoresNothing()
        {
            // The query has no [Field] = 'value' condition, so WorkItemStore.Query returns every
            // stored item; the count is taken first because other tests add items too.
            var stored = _manager.GetWorkItemCollection("SELECT * FROM WorkItems").Count;

            // Assert.Throws demands exactly Exception, not a subclass; an empty title fails
            // validation, and the item must not be stored.
            var error = Assert.Throws<Exception>(() => _manager.CreateWorkItem(_manager.GetWorkItemType("Bug"), ""));

            Assert.Equal("WorkItem was not saved. Validation failed.", error.Message);
            Assert.Equal(stored, _manager.GetWorkItemCollection("SELECT * FROM WorkItems").Count);
        }

        [Fact]
        public void GetWorkItems_ReturnsTheItemsInTheOrderOfTheIds()
        {
            var first = _manager.CreateWorkItem(_manager.GetWorkItemType("Bug"), "First");
            var second = _manager.CreateWorkItem(_manager.GetWorkItemType("Bug"), "Second");

            Assert.Equal(new[] {second, first}, _manager.GetWorkItems(new List<int> {second.Id, first.Id}));
        }

        [Fact]
        public void GetWorkItemCollection_KeepsOnlyTheItemsMatchingTheCondition()
        {
            var tags = new Dictionary<WorkItemField, string> {{WorkItemField.Tags, "query"}};
            var tagged = _manager.CreateWorkItem(_manager.GetWorkItemType("Bug"), "Tagged", tags);
            _manager.CreateWorkItem(_manager.GetWorkItemType("Bug"), "Untagged");

            // An untagged item's Tags field is created with a null value on first read, so it
            // never equals 'query'; items tagged "ui" by other tests are left out the same way.
            Assert.Equal(new[] {tagged}, _manager.GetWorkItemCollection("SELECT * FROM WorkItems WHERE [Tags] = 'query'"));
        }

        [Fact]
        public void LinkWorkItems_AddsOneRelatedLinkPerChildThroughTheMappedEnd()
        {
            var parent = _manager.CreateWorkItem(_manager.GetWorkItemType("Bug"), "Parent");
            var child = _manager.CreateWorkItem(_manager.GetWorkItemType("Bug"), "Child");

            _manager.LinkWorkItems(WorkItemLinkEndType.TestCase, parent, child.Id);
            _manager.LinkWorkItems(WorkItemLinkEndType.TestCase, parent, child.Id);
            _manager.LinkWorkItems(WorkItemLinkEndType.RelatedLink, parent, child.Id);

            // Three calls leave one link: a repeated call for the same child through the same end
            // is expected to add nothing, and so is the call through the RelatedLink end.
            var link = Assert.Single(parent.Links);
            Assert.Equal(child.Id, link.RelatedWorkItemId);
            Assert.Equal("Test Case", link.LinkTypeEnd.Name);
        }
    }
}
