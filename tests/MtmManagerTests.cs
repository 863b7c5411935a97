/*
 * Checks MtmManager against the in-memory server of the "TestManagement" collection, whose
 * "Legend" project is declared once, with the "Test Case" and "Shared Steps" types. xUnit builds a
 * new instance, and so a new manager, for each test, but every manager reaches the same server.
 * Plans, suites and work items from earlier tests therefore stay, so assertions use Contains or
 * look only at objects the test itself made rather than totals. The private helper gives a saved
 * test case in a fresh plan and suite.
 */
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.TestManagement.Client;
using miriDor.TfsApi;
using Xunit;

namespace BackEnd.Tests
{
    public class MtmManagerTests
    {
        private const string Uri = "http://localhost:8080/tfs/";
        private const string Collection = "TestManagement";
        private readonly MtmManager _manager = new MtmManager(Uri, Collection, "Legend");

        /// <summary>
        /// A static constructor runs before the first instance's field initialisers, so the project
        /// exists before _manager connects. Running only once also keeps DeclareProject from adding
        /// "Legend" twice, which the keyed collection would reject.
        /// </summary>
        static MtmManagerTests()
        {
            InMemoryServer.For(new System.Uri(Uri + Collection)).DeclareProject("Legend", "Test Case", "Shared Steps");
        }

        private ITestCase CreateTestCase()
        {
            var testPlan = _manager.CreateTestPlan("Plan");
            return _manager.CreateTestCase(testPlan, _manager.CreateTestSuite("Suite", testPlan), new IdAndName(1, "Windows"), "Sign in");
        }

        [Fact]
        public void Constructor_FallsBackToLegendForAnUnknownProject()
        {
            // "Unknown" was never declared, so finding this plan through the Legend manager shows
            // the fallback to that project.
            var testPlan = new MtmManager(Uri, Collection, "Unknown").CreateTestPlan("Fallback");

            Assert.Contains(testPlan, _manager.GetTestPlanCollection());
        }

        [Fact]
        public void TestPlans_AreCreatedForHundredFiftyYearsListedAndDeleted()
        {
            var testPlan = _manager.CreateTestPlan("Release");

            Assert.Equal("Release", testPlan.Name);
            // The end date is expected 150 years after the start, compared within one second.
            Assert.Equal(testPlan.StartDate.AddYears(150), testPlan.EndDate, TimeSpan.FromSeconds(1));
            Assert.Contains(testPlan, _manager.GetTestPlanCollection());
            _manager.DeleteTestPlan(testPlan);
            Assert.DoesNotContain(testPlan, _manager.GetTestPlanCollection());
        }

        [Fact]
        public void CreateTestSuite_PutsSuitesUnderTheRootOrTheirParent()
        {
            var testPlan = _manager.CreateTestPlan("Suites");

            var suite = _manager.CreateTestSuite("Login", testPlan);
            var child = _manager.CreateTestSuite("Errors", suite, testPlan);

            // Exact equality works here because the plan is new in this test, so its root holds
            // only this suite.
            Assert.Equal(new[] {suite}, testPlan.RootSuite.Entries);
            Assert.Equal(new[] {child}, suite.Entries);
            Assert.Contains(suite, _manager.GetTestSuiteCollection());
            Assert.Contains(child, _manager.GetTestSuiteCollection());
        }

        [Fact]
        public void CreateTestCase_SavesAReadyCaseInTheSuiteWithTheConfiguration()
        {
            var testPlan = _manager.CreateTestPlan("Cases");
            var suite = _manager.CreateTestSuite("Login", testPlan);
            var configuration = new IdAndName(1, "Windows");

            var testCase = _manager.CreateTestCase(testPlan, suite, configuration, "Sign in");

            Assert.Equal("Ready", testCase.State);
            Assert.Equal(new[] {testCase}, suite.TestCases);
            Assert.Equal(new[] {configuration}, suite.DefaultConfigurations);
            Assert.Same(testCase, _manager.GetTestCase(testCase.Id));
        }

        [Fact]
        public void AddStepsToTestCase_AddsTheStep()
        {
            var testCase = CreateTestCase();

            _manager.AddStepsToTestCase(testCase, "Open the page", "The form shows");

            var step = Assert.IsType<TestStep>(Assert.Single(testCase.Actions));
            Assert.Equal("Open the page", step.Title);
            Assert.Equal("The form shows", step.ExpectedResult);
        }

        [Fact]
        public void SharedSteps_KeepTheirStepsInOrderAndAreReferencedByTestCases()
        {
            var sharedStep = _manager.CreateSharedSteps("Log in", new List<Tuple<string, string>>
            {
                Tuple.Create("Type the name", "Accepted"),
                Tuple.Create("Press enter", "Logged in")
            });
            // A title alone is enough: the steps argument may be left out, giving a shared step
            // with no actions.
            var titleOnly = _manager.CreateSharedSteps("Nothing");
            var testCase = CreateTestCase();

            _manager.AddSharedStepToTestCase(testCase, sharedStep);

            Assert.Equal(new[] {"Type the name", "Press enter"}, sharedStep.Actions.ConvertAll(step => ((TestStep)step).Title));
            Assert.Equal("Logged in", ((TestStep)sharedStep.Actions[1]).ExpectedResult);
            Assert.Empty(titleOnly.Actions);
            Assert.Equal("Nothing", titleOnly.Title);
            Assert.Same(sharedStep, _manager.GetSharedStep(sharedStep.Id));
            Assert.Equal(sharedStep.Id, Assert.IsType<SharedStepReference>(Assert.Single(testCase.Actions)).SharedStepId);
        }

        [Fact]
        public void TestCaseParameters_AreSetAsRowsAndReadBack()
        {
            var testCase = CreateTestCase();
            // When the case is saved, TestWorkItem.Save turns @a and @b into DefaultTable columns
            // a and b in that order. Row 0 then holds the first value of each list ("1", "3") and
            // row 1 the second ("2", "4").
            _manager.AddStepsToTestCase(testCase, "Enter @a", "See @b");
            var parameters = new Dictionary<string, List<string>>
            {
                {"a", new List<string> {"1", "2"}},
                {"b", new List<string> {"3", "4"}}
            };

            _manager.SetTestCaseParameters(testCase, parameters);

            Assert.Equal(new object[] {"1", "3"}, testCase.DefaultTable.Rows[0].ItemArray);
            Assert.Equal(new object[] {"2", "4"}, testCase.DefaultTable.Rows[1].ItemArray);
            // Reading back must yield a dictionary equal by key and values to the one written:
            // each column becomes a key and its row values the list.
            Assert.Equal(parameters, _manager.GetTestCaseParameters(testCase));
        }
    }
}
