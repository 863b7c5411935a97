/*
 * Declares a project and two link type ends on the in-memory server, then uses TfsManager to
 * create and read back a bug. MtmManager then builds a plan, a suite, a parameterised test case
 * and a shared step, and the bug is finally linked to the test case and its links printed. The
 * server is fetched by the base URI joined to the collection name, which is the pair both managers
 * are given, and everything is declared before either manager exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.TestManagement.Client;
using miriDor.TfsApi;

// The host's part: declare on the in-memory stand-in what a server administrator would.
const string uri = "http://localhost:8080/tfs/";
var server = InMemoryServer.For(new Uri(uri + "DefaultCollection"));
// The test-item helpers look up the "Test Case" and "Shared Steps" types by these exact names, so
// a project declared without them makes creating a test case or shared step throw
// KeyNotFoundException.
server.DeclareProject("Legend", "Bug", "Test Case", "Shared Steps");
server.DeclareLinkTypeEnd("Test Case");
server.DeclareLinkTypeEnd("Related Link");

var tfs = new TfsManager(uri, "DefaultCollection", "Legend");
var bug = tfs.CreateWorkItem(tfs.GetWorkItemType("Bug"), "Login fails", new Dictionary<WorkItemField, string>
{
    {WorkItemField.AssignedTo, "Ann"},
    {WorkItemField.Priority, "1"},
    {WorkItemField.Tags, "login"}
});
Console.WriteLine($"Work item {bug.Id}: {tfs.GetWorkItemField(bug, WorkItemField.Title)}, assigned to {tfs.GetWorkItemField(bug, WorkItemField.AssignedTo)}, priority {tfs.GetWorkItemField(bug, WorkItemField.Priority)}");

var mtm = new MtmManager(uri, "DefaultCollection", "Legend");
var plan = mtm.CreateTestPlan("Release 1");
var suite = mtm.CreateTestSuite("Login", plan);
var testCase = mtm.CreateTestCase(plan, suite, new IdAndName(1, "Windows"), "Sign in");
// The @user and @password names in the step text become the parameter columns that the next call
// fills; rows pair values by position, ann with secret and bob with hidden.
mtm.AddStepsToTestCase(testCase, "Type @user and @password", "Welcome, @user");
mtm.SetTestCaseParameters(testCase, new Dictionary<string, List<string>>
{
    {"user", new List<string> {"ann", "bob"}},
    {"password", new List<string> {"secret", "hidden"}}
});
var sharedStep = mtm.CreateSharedSteps("Open the site", new List<Tuple<string, string>> {Tuple.Create("Browse to the home page", "The page shows")});
mtm.AddSharedStepToTestCase(testCase, sharedStep);
// Root suites have no title, and the suite query lists them too, so this prints "(root), Login".
Console.WriteLine($"Test plan '{plan.Name}' until {plan.EndDate:yyyy-MM-dd}, suites: {string.Join(", ", mtm.GetTestSuiteCollection().Select(s => s.Title ?? "(root)"))}");
Console.WriteLine($"Test case {testCase.Id}: {mtm.GetTestCase(testCase.Id).Title}, state {testCase.State}, {testCase.Actions.Count} actions");
foreach (var parameter in mtm.GetTestCaseParameters(testCase))
{
    Console.WriteLine($"  @{parameter.Key} = {string.Join(", ", parameter.Value)}");
}
Console.WriteLine($"Shared step {sharedStep.Id}: {mtm.GetSharedStep(sharedStep.Id).Title}");

tfs.LinkWorkItems(WorkItemLinkEndType.TestCase, bug, testCase.Id);
foreach (var link in tfs.GetWorkItem(bug.Id).Links)
{
    Console.WriteLine($"Work item {bug.Id} -> {link.LinkTypeEnd.Name} {link.RelatedWorkItemId}: {tfs.GetWorkItem(link.RelatedWorkItemId).Title}");
}
