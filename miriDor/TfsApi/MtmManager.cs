/*
 * Wraps the Team Foundation test-management client for one team project. The constructor connects
 * to a collection, fetches the test management service and resolves the project, and the public
 * methods then work against that project. Plans are created first. Suites go under a plan's root
 * suite or under another suite, and test cases are created, set to "Ready" and added to a suite.
 * Shared steps are built separately and referenced from cases by id. Most methods save their
 * changes at once, and suite changes are followed by a save of the owning plan.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.TestManagement.Client;

namespace miriDor.TfsApi
{
    public class MtmManager
    {
        #region Private-Fields
        /// <summary>
        /// These are set only by the constructor through the private properties, and every public
        /// method reads the project or service from them.
        /// </summary>
        private TfsTeamProjectCollection _teamProjectCollection;
        private ITestManagementService _testManagementService;
        private ITestManagementTeamProject _teamProject;
        #endregion

        #region Constructor
        public MtmManager(string uri, string collectionName, string projectName)
        {
            // The collection URL is uri and collectionName joined as plain strings with no
            // separator added, so the separator must already be part of one of them.
            TeamProjectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(new Uri(uri + collectionName));
            TestManagementService = (ITestManagementService)TeamProjectCollection.GetService(typeof(ITestManagementService));
            // GetTeamProject reads TestManagementService, so this assignment has to come after the
            // service is fetched.
            TeamProject = GetTeamProject(projectName);
        }
        #endregion

        #region Private-Properties
        private TfsTeamProjectCollection TeamProjectCollection
        {
            get => _teamProjectCollection;
            set => _teamProjectCollection = value;
        }

        private ITestManagementService TestManagementService
        {
            get => _testManagementService;
            set => _testManagementService = value;
        }

        private ITestManagementTeamProject TeamProject
        {
            get => _teamProject;
            set => _teamProject = value;
        }
        #endregion

        #region Public-Methods
        public ITestPlanCollection GetTestPlanCollection()
        {
            // The query has no filter, so every plan of the project is returned; the suite query
            // below works the same way.
            return TeamProject.TestPlans.Query("Select * from TestPlan");
        }

        public ITestSuiteCollection GetTestSuiteCollection()
        {
            return TeamProject.TestSuites.Query("Select * from TestSuite");
        }

        public void DeleteTestPlan(ITestPlan testPlan)
        {
            testPlan.Delete(DeleteAction.ForceDeletion);
        }

        public ITestPlan CreateTestPlan(string testPlanName)
        {
            var testPlan = TeamProject.TestPlans.Create();
            testPlan.Name = testPlanName;
            testPlan.StartDate = DateTime.Now;
            // The plan runs from the moment of creation until 150 years later, so its date range
            // never has to be moved.
            testPlan.EndDate = DateTime.Now.AddYears(150);
            testPlan.Save();
            return testPlan;
        }

        public ITestManagementTeamProject GetTeamProject(string projectName)
        {
            var testManagementTeamProject = TestManagementService.GetTeamProject(projectName);
            return !testManagementTeamProject.IsValid ? TestManagementService.GetTeamProject("Legend") : testManagementTeamProject;
        }

        public IStaticTestSuite CreateTestSuite(string title, ITestPlan testPlan)
        {
            // The suite is not saved here; AddTestSuiteToTestPlan attaches it to the plan's root
            // suite and then saves the plan.
            var testSuite = TeamProject.TestSuites.CreateStatic();
            testSuite.Title = title;
            AddTestSuiteToTestPlan(testPlan, testSuite);
            return testSuite;
        }

        public IStaticTestSuite CreateTestSuite(string title, IStaticTestSuite parentTestSuite, ITestPlan testPlan)
        {
            var testSuite = TeamProject.TestSuites.CreateStatic();
            testSuite.Title = title;
            // The suite is nested under parentTestSuite instead of the root, and the plan, not the
            // suite, is saved afterwards.
            parentTestSuite.Entries.Add(testSuite);
            testPlan.Save();
            return testSuite;
        }

        public void AddTestSuiteToTestPlan(ITestPlan testPlan, IStaticTestSuite testSuite)
        {
            testPlan.RootSuite.Entries.Add(testSuite);
            testPlan.Save();
        }

        public ITestCase CreateTestCase(ITestPlan testPlan, ITestSuiteBase suiteBase, IdAndName configuration, string testCaseTitle)
        {
            var testCase = TeamProject.TestCases.Create();
            testCase.Title = testCaseTitle;
            // The case is saved here with its title and again by SetTestCaseState, so one new case
            // costs two case saves before the plan save.
            testCase.Save();

            SetTestCaseState(testCase, "Ready");

            // This replaces the suite's default configurations with only the one passed in, before
            // the case is added.
            suiteBase.SetDefaultConfigurations(new List<IdAndName> {configuration});
            suiteBase.TestCases.AddCases(new List<ITestCase> { testCase });

            testPlan.Save();
            return testCase;
        }

        public ISharedStep CreateSharedSteps(string title, List<Tuple<string, string>> testSteps = null)
        {   
            var sharedStep = TeamProject.SharedSteps.Create();
            sharedStep.Title = title;

            // A null list is treated as empty, so the shared step is saved once with only its
            // title.
            if (testSteps == null)
            {
                testSteps = new List<Tuple<string, string>>();
            }

            foreach (var step in testSteps)
            {
                // Each call saves the shared step, so three tuples give three saves plus the final
                // one below. Item1 is the precondition and Item2 the expected result.
                AddStepsToSharedStep(sharedStep, step.Item1, step.Item2);
            }

            sharedStep.Save();
            return sharedStep;
        }

        public void AddSharedStepToTestCase(ITestCase testCase, ISharedStep sharedStep)
        {
            var sharedStepReference = testCase.CreateSharedStepReference();
            // Only the shared step's Id is stored in the reference, not the step object.
            sharedStepReference.SharedStepId = sharedStep.Id;
            testCase.Actions.Add(sharedStepReference);
            testCase.Save();
        }

        public void SetTestCaseState(ITestCase testCase, string state)
        {
            testCase.State = state;
            testCase.Save();
        }

        /// <summary>
        /// The precondition text becomes the step title; each call appends one step after the
        /// existing actions and saves the case.
        /// </summary>
        public void AddStepsToTestCase(ITestCase testCase, string precondition, string expectedResult)
        {
            var testStep = testCase.CreateTestStep();
            testStep.Title = precondition;
            testStep.ExpectedResult = expectedResult;
            testCase.Actions.Add(testStep);
            testCase.Save();
        }

        public void AddStepsToSharedStep(ISharedStep sharedStep, string precondition, string expectedResult)
        {
            var testStep = sharedStep.CreateTestStep();
            testStep.Title = precondition;
            testStep.ExpectedResult = expectedResult;
            sharedStep.Actions.Add(testStep);
            sharedStep.Save();
        }

        public ITestCase GetTestCase(int id)
        {
            return TeamProject.TestCases.Find(id);
        }

        public ISharedStep GetSharedStep(int id)
        {
            return TeamProject.SharedSteps.Find(id);
        }

        /// <summary>
        /// Builds one entry per column of the default table, keyed by column name, with that
        /// column's value from every row in row order. For example, columns "user" and "pass" with
        /// rows (a, c) and (b, d) give {"user": [a, b], "pass": [c, d]}.
        /// </summary>
        public Dictionary<string, List<string>> GetTestCaseParameters(ITestCase testCase)
        {
            var parameters = new Dictionary<string, List<string>>();
            
            for (var i = 0; i < testCase.DefaultTable.Columns.Count; i++)
            {
                var column = testCase.DefaultTable.Columns[i];
                var values = new List<string>();
                foreach (DataRow dataRow in column.Table.Rows)
                {
                    // The column index i picks this column's cell out of the row; a DBNull cell
                    // becomes an empty string.
                    values.Add(dataRow.ItemArray[i].ToString());
                }
                parameters.Add(column.ColumnName, values);
            }
            return parameters;
        }

        public void SetTestCaseParameters(ITestCase testCase, Dictionary<string, List<string>> parameters)
        {
            // Clear removes the rows and keeps the columns, so the new values are written into the
            // existing columns.
            testCase.DefaultTable.Clear();
            // The row count comes from the first list. An empty dictionary makes First throw
            // InvalidOperationException, and a list shorter than the first one makes rows[i] throw
            // ArgumentOutOfRangeException.
            for (var i = 0; i < parameters.Values.First().Count; i++)
            {
                // Values go into columns by position in dictionary order, not by key. For example,
                // {"user": [a, b], "pass": [c, d]} adds rows (a, c) and (b, d).
                testCase.DefaultTable.Rows.Add(parameters.Values.Select(rows => rows[i]).ToArray());
            }
            testCase.Save();
        }


        #endregion

    }
}
