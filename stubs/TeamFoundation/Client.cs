// Stand-in for the Team Foundation Server client and the server behind it: connections to an
// in-memory server per collection URI, with only the members that the back end calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using Microsoft.TeamFoundation.TestManagement.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>
    /// The in-memory server behind one collection URI, shared by every connection to that URI.
    /// The host declares on it what a server administrator would: projects and link type ends.
    /// </summary>
    public class InMemoryServer
    {
        private static readonly ConcurrentDictionary<Uri, InMemoryServer> _servers = new ConcurrentDictionary<Uri, InMemoryServer>();
        private int _lastId;

        public static InMemoryServer For(Uri collectionUri)
        {
            return _servers.GetOrAdd(collectionUri, uri => new InMemoryServer());
        }

        internal ProjectCollection Projects { get; } = new ProjectCollection();

        internal WorkItemLinkTypeCollection WorkItemLinkTypes { get; } = new WorkItemLinkTypeCollection();

        internal Dictionary<int, WorkItem> WorkItems { get; } = new Dictionary<int, WorkItem>();

        public void DeclareProject(string name, params string[] workItemTypeNames)
        {
            Projects.Add(new Project(this, name, workItemTypeNames));
        }

        public void DeclareLinkTypeEnd(string name)
        {
            WorkItemLinkTypes.LinkTypeEnds.Add(new WorkItemLinkTypeEnd(name));
        }

        internal int NextId()
        {
            return ++_lastId;
        }
    }

    public class TfsConfigurationServer
    {
        public TfsConfigurationServer(Uri uri, ICredentials credentials = null)
        {
        }
    }

    public class TfsTeamProjectCollection
    {
        public TfsTeamProjectCollection(Uri uri, ICredentials credentials = null)
        {
            Server = InMemoryServer.For(uri);
        }

        internal InMemoryServer Server { get; }

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(ITestManagementService) ? new TestManagementService(Server) : null;
        }
    }

    public static class TfsTeamProjectCollectionFactory
    {
        public static TfsTeamProjectCollection GetTeamProjectCollection(Uri uri)
        {
            return new TfsTeamProjectCollection(uri);
        }
    }
}
