/*
 * Compiles and runs rules stored through the data layer, with each test on its own seeded
 * database. AddRule stores an enabled rule tied to one start stage. RunAll builds a Run for the
 * OutboundStart stage, runs every rule or just one, and reads back the executions recorded under
 * the returned batch id. The tests check what a successful run, a compile error, test mode, a rule
 * for another stage and a disabled engine leave in those execution records.
 */
using System.Collections.Generic;
using System.Linq;
using ELTENOR.Database.Client.Entities;
using ELTENOR.RulesEngine;
using Xunit;

namespace ELTENOR.Tests
{
    public class RulesEngineTests
    {
        /// <summary>
        /// Setting this in the static constructor makes it hold before the first rule in this class
        /// is compiled.
        /// </summary>
        static RulesEngineTests()
        {
            // Rules are compiled against the entry assembly's references: here, as in the program, the web application
            System.Reflection.Assembly.SetEntryAssembly(typeof(Program).Assembly);
        }

        /// <summary>
        /// Every rule in these tests starts with this method header, followed by its body in
        /// braces.
        /// </summary>
        private const string EntryPoint = "public RuleReturn EntryPoint(string runTime, string filePath, string fileHash, string sender, string recipient, string alias)";

        /// <summary>
        /// The GUID keeps rule names distinct across calls. A rule runs on outbound start or, when
        /// outboundStart is false, on inbound start, but never on both.
        /// </summary>
        private static Rule AddRule(string ruleCode, string testCode = "", bool outboundStart = true)
        {
            using var unitOfWork = TestEnvironment.UnitOfWork();
            var rule = new Rule
            {
                RuleName = "Rule " + System.Guid.NewGuid(),
                Using = "using System.Collections.Generic;",
                GlobalVariables = "",
                RuleCode = ruleCode,
                TestCode = testCode,
                Enabled = true,
                RunOnOutboundStart = outboundStart,
                RunOnInboundStart = !outboundStart
            };
            unitOfWork.RuleRepository.Add(rule);
            unitOfWork.Complete();
            return rule;
        }

        private static List<RuleExecution> RunAll(bool testMode = false, int? ruleId = null)
        {
            using var unitOfWork = TestEnvironment.UnitOfWork();
            // The stage is OutboundStart, so only rules marked RunOnOutboundStart are picked. The
            // path, hash, sender and recipient are fixed test strings.
            var run = new Run(unitOfWork, testMode, 7, "OutboundStart", "/tmp/file.txt", "hash", "sender", "recipient", null);
            var batchId = ruleId == null ? run.RunAllRules() : run.RunSingleRule(ruleId.Value);
            // A null batch id means nothing ran and is returned as null. The disabled-engine test
            // tells this apart from an empty list.
            return batchId == null ? null : unitOfWork.RuleRepository.GetRuleExecutions(batchId).ToList();
        }

        [Fact]
        public void RuleCallingIntegrationTwiceLeavesSuccessfulExecutionsWithTheirDetails()
        {
            TestEnvironment.SeededDatabase(new Dictionary<string, string> { { "EndpointId", "local-endpoint" } });
            using (var context = TestEnvironment.Context())
            {
                context.Profiles.Add(new Profile { ProfileIdentifier = "partner", LegalName = "Partner Ltd" });
                context.SaveChanges();
            }
            // The rule returns four values joined by "|": the EndpointId setting, the partner's
            // legal name, True when an unknown identifier gives null, and the partner's pickup
            // path.
            AddRule(EntryPoint + " { var settings = Integration.GetSettings(); " +
                "return new RuleReturn { Success = true, AbortTransfer = false, Details = settings[\"EndpointId\"] + \"|\" + Integration.AddressBookSearch(\"partner\").LegalName + \"|\" + (Integration.AddressBookSearch(\"nobody\") == null) + \"|\" + Integration.GetPickupPathForProfile(\"partner\") }; }");

            // Twice in one process: the static mapper is initialized on every call
            Assert.True(Assert.Single(RunAll()).ExecutionSuccessful);
            // The second run must succeed as the first did. If it fails, ExecutionError becomes
            // the assertion message.
            var execution = Assert.Single(RunAll());
            Assert.True(execution.ExecutionSuccessful, execution.ExecutionError);
            Assert.True(execution.Success);
            Assert.False(execution.AbortTransfer);
            // Trace: local-endpoint, then Partner Ltd, then True for the missing profile "nobody",
            // then the path.
            Assert.StartsWith("local-endpoint|Partner Ltd|True|", execution.Details);
            // The pickup path ends in a folder named after the profile's legal name, not its
            // identifier.
            Assert.EndsWith(System.IO.Path.Combine("pickup", "Partner Ltd"), execution.Details);
            Assert.Contains("OutboundStart", execution.InputData);
            Assert.NotNull(execution.Duration);
        }

        [Fact]
        public void RuleThatDoesNotCompileRecordsTheCompilerMessage()
        {
            TestEnvironment.SeededDatabase();
            // undefinedThing is declared nowhere, so compilation fails with CS0103 and the
            // execution records the compiler message instead of a result.
            AddRule(EntryPoint + " { return undefinedThing; }");

            var execution = Assert.Single(RunAll());
            Assert.False(execution.ExecutionSuccessful);
            Assert.Contains("Compile Error CS0103", execution.ExecutionError);
        }

        [Fact]
        public void TestModeRecordsPassedAndFailedTests()
        {
            TestEnvironment.SeededDatabase();
            // The test code holds three methods that return bool: one returns true, one returns
            // false and one throws.
            var rule = AddRule(EntryPoint + " { return null; }", "public bool Passes() { return true; } public bool Fails() { return false; } public bool Throws() { throw new System.Exception(\"broken\"); }");

            // With test mode and a rule id, RunSingleRule yields a single execution flagged as a
            // test.
            var execution = Assert.Single(RunAll(testMode: true, ruleId: rule.Id));
            Assert.True(execution.IsTest);
            Assert.Equal("Passes", execution.TestsPassed);
            // A false result is listed with "Test Indicated Error" after the method name, while an
            // exception is listed with its message.
            Assert.Contains("Fails - Test Indicated Error", execution.TestsFailed);
            Assert.Contains("Throws - broken", execution.TestsFailed);
        }

        [Fact]
        public void RuleOfAnotherStageOrADisabledEngineRunsNothing()
        {
            TestEnvironment.SeededDatabase();
            // The rule is tied to inbound start only, so the outbound run finds no rule and
            // returns an empty list, not null.
            AddRule(EntryPoint + " { return new RuleReturn { Success = true }; }", outboundStart: false);
            Assert.Empty(RunAll());

            AddRule(EntryPoint + " { return new RuleReturn { Success = true }; }");
            using (var context = TestEnvironment.Context())
            {
                // With the engine off, the run returns a null batch id and records nothing, even
                // for the enabled outbound rule.
                context.Settings.Single(m => m.Key == "EnableRulesEngine").Value = "false";
                context.SaveChanges();
            }
            Assert.Null(RunAll());
            using var check = TestEnvironment.Context();
            // Neither run left any execution row.
            Assert.Empty(check.RuleExecutions);
        }
    }
}
