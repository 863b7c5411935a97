// Stand-in for the Team Foundation Server client and the server behind it: work item tracking
// on the in-memory server, with only the members that the back end calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.TestManagement.Client;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class WorkItemStore
    {
        private readonly InMemoryServer _server;

        public WorkItemStore(TfsTeamProjectCollection collection)
        {
            _server = collection.Server;
        }

        public ProjectCollection Projects => _server.Projects;

        public WorkItemLinkTypeCollection WorkItemLinkTypes => _server.WorkItemLinkTypes;

        public WorkItem GetWorkItem(int id)
        {
            return _server.WorkItems[id];
        }

        /// <summary>
        /// Keeps the stored items that match every [Field] = 'value' condition of the query.
        /// </summary>
        public WorkItemCollection Query(string wiql)
        {
            // Only [Field] = 'value' equalities are honoured in this stub; the real store runs
            // full WIQL, including OR, other operators and ORDER BY.
            var conditions = Regex.Matches(wiql, @"\[([^\]]+)\]\s*=\s*'([^']*)'");
            return new WorkItemCollection(_server.WorkItems.Values.Where(item =>
                conditions.All(condition => item.Fields[condition.Groups[1].Value].Value?.ToString() == condition.Groups[2].Value)));
        }
    }

    public class ProjectCollection : KeyedCollection<string, Project>
    {
        protected override string GetKeyForItem(Project project)
        {
            return project.Name;
        }
    }

    public class Project
    {
        internal Project(InMemoryServer server, string name, IEnumerable<string> workItemTypeNames)
        {
            Server = server;
            Name = name;
            WorkItemTypes = workItemTypeNames.ToDictionary(typeName => typeName, typeName => new WorkItemType(this, typeName));
        }

        internal InMemoryServer Server { get; }

        public string Name { get; }

        public IReadOnlyDictionary<string, WorkItemType> WorkItemTypes { get; }

        internal List<ITestPlan> TestPlans { get; } = new List<ITestPlan>();
    }

    public class WorkItemType
    {
        internal WorkItemType(Project project, string name)
        {
            Project = project;
            Name = name;
        }

        internal Project Project { get; }

        public string Name { get; }
    }

    public class WorkItem
    {
        public WorkItem(WorkItemType type)
        {
            Type = type;
            Fields["Work Item Type"].Value = type.Name;
            Fields["Team Project"].Value = type.Project.Name;
        }

        public int Id { get; private set; }

        internal WorkItemType Type { get; }

        public FieldCollection Fields { get; } = new FieldCollection();

        public List<RelatedLink> Links { get; } = new List<RelatedLink>();

        public string Title
        {
            get => (string)Fields["Title"].Value;
            set => Fields["Title"].Value = value;
        }

        public List<Field> Validate()
        {
            // The real Validate checks every rule of the work item type; this stub flags only an
            // empty title.
            return string.IsNullOrEmpty(Title) ? new List<Field> { Fields["Title"] } : new List<Field>();
        }

        public virtual void Save()
        {
            if (Id == 0)
            {
                Id = Type.Project.Server.NextId();
                Type.Project.Server.WorkItems.Add(Id, this);
            }
        }

        public void Open()
        {
        }

        public void Close()
        {
        }
    }

    public class FieldCollection
    {
        private readonly Dictionary<string, Field> _fields = new Dictionary<string, Field>();

        /// <summary>
        /// An unknown field name yields a new field with a null value in this stub, where the real
        /// collection throws.
        /// </summary>
        public Field this[string name] => _fields.TryGetValue(name, out var field) ? field : _fields[name] = new Field();
    }

    public class Field
    {
        public object Value { get; set; }
    }

    public class WorkItemCollection : ReadOnlyCollection<WorkItem>
    {
        internal WorkItemCollection(IEnumerable<WorkItem> workItems) : base(workItems.ToList())
        {
        }
    }

    public class WorkItemLinkTypeCollection
    {
        public List<WorkItemLinkTypeEnd> LinkTypeEnds { get; } = new List<WorkItemLinkTypeEnd>();
    }

    public class WorkItemLinkTypeEnd
    {
        internal WorkItemLinkTypeEnd(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class RelatedLink
    {
        public RelatedLink(WorkItemLinkTypeEnd linkTypeEnd, int relatedWorkItemId)
        {
            LinkTypeEnd = linkTypeEnd;
            RelatedWorkItemId = relatedWorkItemId;
        }

        public WorkItemLinkTypeEnd LinkTypeEnd { get; }

        public int RelatedWorkItemId { get; }
    }
}
