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
    }
}
