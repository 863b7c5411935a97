// Stand-in for the Team Foundation Server client and the server behind it: test management on
// the in-memory server, with only the members that the back end calls. Test cases and shared
// steps are work items of the types "Test Case" and "Shared Steps" in the same store.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.TestManagement.Client
{
    public enum DeleteAction
    {
        ForceDeletion
    }

    public interface ITestManagementService
    {
        ITestManagementTeamProject GetTeamProject(string projectName);
    }

    public interface ITestManagementTeamProject
    {
        bool IsValid { get; }
        TestPlanHelper TestPlans { get; }
        TestSuiteHelper TestSuites { get; }
        TestItemHelper<ITestCase> TestCases { get; }
        TestItemHelper<ISharedStep> SharedSteps { get; }
    }

    public interface ITestPlan
    {
        string Name { get; set; }
        DateTime StartDate { get; set; }
        DateTime EndDate { get; set; }
        IStaticTestSuite RootSuite { get; }
        void Save();
        void Delete(DeleteAction deleteAction);
    }

    public interface ITestSuiteBase
    {
        string Title { get; set; }
        TestCaseCollection TestCases { get; }
        IList<IdAndName> DefaultConfigurations { get; }
        void SetDefaultConfigurations(IEnumerable<IdAndName> configurations);
    }

    public interface IStaticTestSuite : ITestSuiteBase
    {
        List<IStaticTestSuite> Entries { get; }
    }

    public interface ITestPlanCollection : IReadOnlyList<ITestPlan>
    {
    }

    public interface ITestSuiteCollection : IReadOnlyList<ITestSuiteBase>
    {
    }

    public interface ITestBase
    {
        int Id { get; }
        string Title { get; set; }
        List<object> Actions { get; }
        TestStep CreateTestStep();
        void Save();
    }

    public interface ITestCase : ITestBase
    {
        string State { get; set; }
        DataTable DefaultTable { get; }
        SharedStepReference CreateSharedStepReference();
    }

    public interface ISharedStep : ITestBase
    {
    }

    public class IdAndName
    {
        public IdAndName(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }

        public string Name { get; }
    }

    public class TestStep
    {
        public string Title { get; set; }

        public string ExpectedResult { get; set; }
    }

    public class SharedStepReference
    {
        public int SharedStepId { get; set; }
    }

    public class TestCaseCollection : List<ITestCase>
    {
        public void AddCases(IEnumerable<ITestCase> testCases)
        {
            AddRange(testCases);
        }
    }

    public class TestPlanHelper
    {
        private readonly Project _project;

        internal TestPlanHelper(Project project)
        {
            _project = project;
        }

        public ITestPlan Create()
        {
            return new TestPlan(_project);
        }

        /// <summary>
        /// Every plan of the project stored so far.
        /// </summary>
        public ITestPlanCollection Query(string query)
        {
            // The query text is not read in this stub, whereas the real helper runs it and returns
            // only the matching plans.
            return new TestPlanCollection(_project.TestPlans);
        }
    }

    public class TestSuiteHelper
    {
        private readonly Project _project;

        internal TestSuiteHelper(Project project)
        {
            _project = project;
        }

        public IStaticTestSuite CreateStatic()
        {
            return new StaticTestSuite();
        }

        /// <summary>
        /// Every suite under the project's stored plans, root suites included.
        /// </summary>
        public ITestSuiteCollection Query(string query)
        {
            // As with plans, the query text is ignored here, while the real helper returns only
            // the suites the query matches.
            return new TestSuiteCollection(_project.TestPlans.SelectMany(plan => WithDescendants(plan.RootSuite)));
        }

        private static IEnumerable<IStaticTestSuite> WithDescendants(IStaticTestSuite suite)
        {
            return suite.Entries.SelectMany(WithDescendants).Prepend(suite);
        }
    }

    public class TestItemHelper<T> where T : class, ITestBase
    {
        private readonly Project _project;
        private readonly string _typeName;

        internal TestItemHelper(Project project, string typeName)
        {
            _project = project;
            _typeName = typeName;
        }

        public T Create()
        {
            return new TestWorkItem(_project.WorkItemTypes[_typeName]) as T;
        }

        public T Find(int id)
        {
            return _project.Server.WorkItems.TryGetValue(id, out var workItem) && workItem.Type.Name == _typeName ? workItem as T : null;
        }
    }

    internal class TestManagementService : ITestManagementService
    {
        private readonly InMemoryServer _server;

        public TestManagementService(InMemoryServer server)
        {
            _server = server;
        }

        public ITestManagementTeamProject GetTeamProject(string projectName)
        {
            return new TestManagementTeamProject(_server.Projects.Contains(projectName) ? _server.Projects[projectName] : null);
        }
    }

    internal class TestManagementTeamProject : ITestManagementTeamProject
    {
        public TestManagementTeamProject(Project project)
        {
            IsValid = project != null;
            TestPlans = new TestPlanHelper(project);
            TestSuites = new TestSuiteHelper(project);
            TestCases = new TestItemHelper<ITestCase>(project, "Test Case");
            SharedSteps = new TestItemHelper<ISharedStep>(project, "Shared Steps");
        }

        public bool IsValid { get; }
        public TestPlanHelper TestPlans { get; }
        public TestSuiteHelper TestSuites { get; }
        public TestItemHelper<ITestCase> TestCases { get; }
        public TestItemHelper<ISharedStep> SharedSteps { get; }
    }

    internal class TestPlan : ITestPlan
    {
        private readonly Project _project;

        public TestPlan(Project project)
        {
            _project = project;
        }

        public string Name { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public IStaticTestSuite RootSuite { get; } = new StaticTestSuite();

        public void Save()
        {
            if (!_project.TestPlans.Contains(this))
            {
                _project.TestPlans.Add(this);
            }
        }

        public void Delete(DeleteAction deleteAction)
        {
            _project.TestPlans.Remove(this);
        }
    }

    internal class StaticTestSuite : IStaticTestSuite
    {
        public string Title { get; set; }
        public List<IStaticTestSuite> Entries { get; } = new List<IStaticTestSuite>();
        public TestCaseCollection TestCases { get; } = new TestCaseCollection();
        public IList<IdAndName> DefaultConfigurations { get; private set; } = new List<IdAndName>();

        public void SetDefaultConfigurations(IEnumerable<IdAndName> configurations)
        {
            DefaultConfigurations = configurations.ToList();
        }
    }

    internal class TestPlanCollection : List<ITestPlan>, ITestPlanCollection
    {
        public TestPlanCollection(IEnumerable<ITestPlan> testPlans) : base(testPlans)
        {
        }
    }

    internal class TestSuiteCollection : List<ITestSuiteBase>, ITestSuiteCollection
    {
        public TestSuiteCollection(IEnumerable<ITestSuiteBase> testSuites) : base(testSuites)
        {
        }
    }

    /// <summary>
    /// A test case or shared step. Saving gives DefaultTable one column for each @name
    /// parameter in the text of its steps, as the server derives a test case's parameters.
    /// </summary>
    internal class TestWorkItem : WorkItem, ITestCase, ISharedStep
    {
        private static readonly Regex _parameter = new Regex(@"@(\w+)");

        public TestWorkItem(WorkItemType type) : base(type)
        {
        }

        public string State
        {
            get => (string)Fields["State"].Value;
            set => Fields["State"].Value = value;
        }

        public List<object> Actions { get; } = new List<object>();
        public DataTable DefaultTable { get; } = new DataTable();

        public TestStep CreateTestStep()
        {
            return new TestStep();
        }

        public SharedStepReference CreateSharedStepReference()
        {
            return new SharedStepReference();
        }

        public override void Save()
        {
            var stepsText = string.Join(" ", Actions.OfType<TestStep>().Select(step => step.Title + " " + step.ExpectedResult));
            foreach (Match parameter in _parameter.Matches(stepsText))
            {
                if (!DefaultTable.Columns.Contains(parameter.Groups[1].Value))
                {
                    DefaultTable.Columns.Add(parameter.Groups[1].Value);
                }
            }
            base.Save();
        }
    }
}
