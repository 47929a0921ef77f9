/*
 * Checks the client database layer directly through TestEnvironment contexts and units of work.
 * One test builds a fresh database, seeds it twice and compares the row counts to show the second
 * seed adds nothing. The others check that lite-account email addresses are stored encrypted, are
 * read back in plain lowercase, and can still be looked up by address. The last test also checks
 * the alias search. Each test prepares its own database through TestEnvironment before opening any
 * context.
 */
using System.Linq;
using ELTENOR.Database.Client.Entities;
using Npgsql;
using Xunit;

namespace ELTENOR.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void SeedFillsAnEmptyDatabaseOnceAndAddsNothingTheSecondTime()
        {
            TestEnvironment.NewDatabase();
            using (var context = TestEnvironment.Context())
            {
                // Both seeding passes call LoadDatabaseEncryption on the context before Seed.
                context.LoadDatabaseEncryption();
                context.Seed();
            }
            using var seeded = TestEnvironment.Context();
            // Counts from the first seed, kept to compare after the second.
            var counts = new[] { seeded.Settings.Count(), seeded.Statuses.Count(), seeded.AuditLogTypes.Count(), seeded.Profiles.Count() };
            Assert.Contains(seeded.Settings, m => m.Key == "EnableRulesEngine");
            // Sorted so the comparison does not depend on insertion order; exactly these eight log
            // types are expected.
            Assert.Equal(new[] { "DEBUG", "ERROR", "FATAL", "INFO", "INFORMATION", "TRANSFER", "VERBOSE", "WARNING" }, seeded.AuditLogTypes.Select(m => m.Value).OrderBy(m => m).ToArray());
            // The seeded own profile must carry the same identifier as the EndpointId setting.
            Assert.Equal(seeded.Settings.Single(m => m.Key == "EndpointId").Value, seeded.Profiles.Single(m => m.IsMyProfile).ProfileIdentifier);

            seeded.LoadDatabaseEncryption();
            seeded.Seed();
            using var again = TestEnvironment.Context();
            // Equal counts from a new context show that the second Seed added no rows to any of
            // the four tables.
            Assert.Equal(counts, new[] { again.Settings.Count(), again.Statuses.Count(), again.AuditLogTypes.Count(), again.Profiles.Count() });
        }

        [Fact]
        public void SensitiveValuesAreStoredEncryptedAndReadBackPlain()
        {
            var connectionString = TestEnvironment.SeededDatabase();
            using (var unitOfWork = TestEnvironment.UnitOfWork())
            {
                unitOfWork.LiteAccountRepository.Add("Someone@Example.test", 10, "hello");
                unitOfWork.Complete();
            }

            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                // Raw SQL bypasses the context, so this is the value as stored in the column, not
                // as the context returns it.
                var stored = (string)new NpgsqlCommand("SELECT \"EmailAddress\" FROM \"LiteAccounts\"", connection).ExecuteScalar();
                Assert.NotEqual("someone@example.test", stored);
                // Neither the plain address nor any fragment of it, such as "example", may appear
                // in the stored value.
                Assert.DoesNotContain("example", stored);
            }

            using var context = TestEnvironment.Context();
            Assert.Equal("someone@example.test", context.LiteAccounts.Single().EmailAddress);
        }

        [Fact]
        public void LiteAccountAndAliasAreFoundByTheirEncryptedValues()
        {
            TestEnvironment.SeededDatabase();
            using var unitOfWork = TestEnvironment.UnitOfWork();
            unitOfWork.LiteAccountRepository.Add("first@example.test", 10, null);
            var second = unitOfWork.LiteAccountRepository.Add("second@example.test", 10, null);
            unitOfWork.Complete();

            // The lookup uses a different case from the one stored and must still find the same
            // row.
            Assert.Equal(second.Id, unitOfWork.LiteAccountRepository.Get("SECOND@example.test").Id);
            Assert.Null(unitOfWork.LiteAccountRepository.Get("third@example.test"));

            var endpoint = new Endpoint { Name = "Partner", Value = "partner-endpoint" };
            unitOfWork.EndpointRepository.Add(endpoint);
            // The endpoint is committed first so endpoint.Id is assigned before the aliases refer
            // to it.
            unitOfWork.Complete();
            unitOfWork.AliasRepository.Add(new Alias { EndpointId = endpoint.Id, Value = "ACCOUNTS-01", Description = "Accounts department" });
            unitOfWork.AliasRepository.Add(new Alias { EndpointId = endpoint.Id, Value = "local" });
            unitOfWork.Complete();
            // "department" appears only in the first alias's Description, so the search must match
            // descriptions and return that one alias.
            Assert.Equal("ACCOUNTS-01", unitOfWork.AliasRepository.Search("department").Single().Value);
        }
    }
}
