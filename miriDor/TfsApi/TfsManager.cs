/*
 * Wraps work item tracking for one team project. A constructor connects to the server and the
 * collection, opens a WorkItemStore and resolves the project, and the public methods then create,
 * read, update, query and link work items through that store. Callers name fields with
 * WorkItemField and link kinds with WorkItemLinkEndType, and private dictionaries turn these into
 * the names the store uses. Creating and updating set the mapped fields, validate, and throw
 * instead of saving when validation reports any problem. Existing items are opened before a change
 * and closed after saving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace miriDor.TfsApi
{
    /// <summary>
    /// Every value has an entry in _fieldMapping, so field lookups never miss. A new value needs a
    /// mapping as well, or lookups throw KeyNotFoundException.
    /// </summary>
    public enum WorkItemField
    {
        AssignedTo, Author1, Author2, Author3, Author4, Stories, Automation, Priority, Tags, Title
    }

    /// <summary>
    /// Both values have an entry in _workItemLinkEndTypeMapping, which GetWorkItemLinkTypeEnd uses.
    /// </summary>
    public enum WorkItemLinkEndType
    {
        TestCase, RelatedLink
    }

    public class TfsManager
    {
        #region Private-Fields
        private string _uri;
        private string _activeProjectCollection;
        private TfsConfigurationServer _configurationServer;
        private TfsTeamProjectCollection _teamProjectCollection;
        private WorkItemStore _workItemStore;
        private Project _project;
        #endregion

        #region Private-Dictionaries
        /// <summary>
        /// Author1 and AssignedTo both map to "Assigned To".
        /// </summary>
        private readonly Dictionary<WorkItemField, string> _fieldMapping = new Dictionary<WorkItemField, string>
        {
            {WorkItemField.AssignedTo, "Assigned To"},
            {WorkItemField.Author1, "Assigned To"},
            {WorkItemField.Author2, "SecondAuthor"},
            {WorkItemField.Author3, "ThirdAuthor"},
            {WorkItemField.Author4, "FourthAuthor"},
            {WorkItemField.Tags, "Tags"},
            {WorkItemField.Automation, "AutomationPath"},
            {WorkItemField.Stories, "StoriesField"},
            {WorkItemField.Priority, "Priority"},
            {WorkItemField.Title, "Title"}
        };

        /// <summary>
        /// These strings are compared with the Name of each link type end in the store.
        /// </summary>
        private readonly Dictionary<WorkItemLinkEndType, string> _workItemLinkEndTypeMapping = new Dictionary<WorkItemLinkEndType, string>
        {
            {WorkItemLinkEndType.TestCase, "Test Case"},
            {WorkItemLinkEndType.RelatedLink, "Related Link"}
        };
        #endregion

        #region Public-Constructors
        /// <summary>
        /// The two constructors differ only in passing credentials to the server and collection
        /// connections.
        /// </summary>
        public TfsManager(string uri, string projectCollection, string projectName)
        {
            Uri = uri;
            ActiveProjectCollection = projectCollection;
            ConfigurationServer = new TfsConfigurationServer(new Uri(Uri));
            // The collection URL is Uri and ActiveProjectCollection joined with no separator
            // inserted.
            TeamProjectCollection = new TfsTeamProjectCollection(new Uri(Uri + ActiveProjectCollection));
            WorkItemStore = new WorkItemStore(TeamProjectCollection);
            // GetProject reads WorkItemStore, so the store must exist first. An empty projectName
            // leaves Project null, and GetWorkItemType then fails with NullReferenceException.
            Project = GetProject(projectName);
        }

        public TfsManager(string uri, string projectCollection, string projectName, ICredentials credentials)
        {
            Uri = uri;
            ActiveProjectCollection = projectCollection;
            ConfigurationServer = new TfsConfigurationServer(new Uri(Uri), credentials);
            TeamProjectCollection = new TfsTeamProjectCollection(new Uri(Uri + ActiveProjectCollection), credentials);
            WorkItemStore = new WorkItemStore(TeamProjectCollection);
            Project = GetProject(projectName);
        }
        #endregion

        #region Private-Properties
        private string Uri
        {
            get => _uri;
            set => _uri = value;
        }

        private string ActiveProjectCollection
        {
            get => _activeProjectCollection;
            set => _activeProjectCollection = value;
        }

        private TfsConfigurationServer ConfigurationServer
        {
            get => _configurationServer;
            set => _configurationServer = value;
        }

        private TfsTeamProjectCollection TeamProjectCollection
        {
            get => _teamProjectCollection;
            set => _teamProjectCollection = value;
        }

        private WorkItemStore WorkItemStore
        {
            get => _workItemStore;
            set => _workItemStore = value;
        }

        private Project Project
        {
            get => _project;
            set => _project = value;
        }
        #endregion

        #region Public-Methods
        public WorkItem CreateWorkItem(WorkItemType workItemType, string title, Dictionary<WorkItemField, string> fields = null)
        {
            var newWorkItem = new WorkItem(workItemType)
            {
                Title = title
            };
            if (fields != null)
            {
                // Entries are applied after Title, so a WorkItemField.Title entry replaces the
                // title argument. AssignedTo and Author1 write the same field, so whichever comes
                // later in the dictionary wins.
                foreach (var field in fields)
                {
                    newWorkItem.Fields[_fieldMapping[field.Key]].Value = field.Value;
                }
            }

            // Validate lists the fields that break their rules, and any single one stops the save,
            // so nothing is written.
            if (!ValidateWorkItem(newWorkItem))
            {
                throw new Exception("WorkItem was not saved. Validation failed.");
            }

            newWorkItem.Save();
            return newWorkItem;
        }

        public WorkItem UpdateWorkItem(WorkItem workItem, Dictionary<WorkItemField, string> fields)
        {
            // The item is opened before its fields change and closed only after a successful save.
            // A null fields dictionary throws NullReferenceException in the loop.
            workItem.Open();
            foreach (var field in fields)
            {
                workItem.Fields[_fieldMapping[field.Key]].Value = field.Value;
            }
            if (!ValidateWorkItem(workItem))
            {
                // When this throws, Close is not reached and the item keeps the unsaved values in
                // memory.
                throw new Exception("WorkItem was not saved. Validation failed.");
            }

            workItem.Save();
            workItem.Close();
            return workItem;
        }

        public WorkItemType GetWorkItemType(string workItemType)
        {
            // The type is looked up by name in the resolved project.
            return Project.WorkItemTypes[workItemType];
        }

        public WorkItem GetWorkItem(int id)
        {
            return WorkItemStore.GetWorkItem(id);
        }

        public string GetWorkItemField(WorkItem workItem, WorkItemField workItemField)
        {
            // A field whose Value is null throws NullReferenceException at ToString.
            return workItem.Fields[_fieldMapping[workItemField]].Value.ToString();
        }

        public IEnumerable<WorkItem> GetWorkItems(List<int> ids)
        {
            // Select is deferred, so items are fetched only while the result is enumerated, and
            // again on each new enumeration.
            return ids.Select(id => WorkItemStore.GetWorkItem(id));
        }

        public WorkItemCollection GetWorkItemCollection(string query)
        {
            return WorkItemStore.Query(query);
        }
        #endregion

        #region Private-Methods
        private static bool ValidateWorkItem(WorkItem workItem)
        {
            // The item is valid only when Validate reports no invalid fields.
            return workItem.Validate().Count == 0;
        }

        private Project GetProject(string projectName)
        {
            if (string.IsNullOrEmpty(projectName))
            {
                // A null Project makes the project-based methods fail later, while the store-based
                // ones still work.
                return null;
            }

            // An unknown project name falls back to the project named "Legend" instead of
            // throwing.
            return !WorkItemStore.Projects.Contains(projectName) ? WorkItemStore.Projects["Legend"] : WorkItemStore.Projects[projectName];
        }

        private WorkItemLinkTypeEnd GetWorkItemLinkTypeEnd(WorkItemLinkEndType endName)
        {
            // SingleOrDefault returns null when no end has the mapped name and throws when more
            // than one has it.
            return WorkItemStore.WorkItemLinkTypes.LinkTypeEnds.SingleOrDefault(end => end.Name == _workItemLinkEndTypeMapping[endName]);
        }

        public void LinkWorkItems(WorkItemLinkEndType linkType, WorkItem parentWorkItem, int childId)
        {
            // The end and the link are built before the duplicate check, even when the method then
            // returns without using them.
            var linkEndType = GetWorkItemLinkTypeEnd(linkType);
            var link = new RelatedLink(linkEndType, childId);

            // Any RelatedLink to childId counts as a duplicate, whatever its end type, and the
            // item is then left unopened and unsaved.
            var linkAlreadyExists = parentWorkItem.Links.OfType<RelatedLink>().Any(l => l.RelatedWorkItemId == childId);
            if (linkAlreadyExists)
            {
                return;
            }

            // The parent is opened only when a link is really added, and it is saved and closed
            // right after.
            parentWorkItem.Open();
            parentWorkItem.Links.Add(link);
            parentWorkItem.Save();
            parentWorkItem.Close();
        }
        #endregion

    }
}
