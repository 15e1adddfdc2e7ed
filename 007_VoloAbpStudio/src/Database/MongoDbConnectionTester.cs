/*
 * Tests MongoDB connectivity with static methods that sit outside the DbConnectionTesterBase
 * hierarchy. Both methods apply the input timeout to connect and server selection, then list
 * database names to force a real round trip to the server. The second method also looks up the
 * URL's database in that list and, when it is found, checks whether it has any collections.
 * Cancellation is returned as success with the third argument set, while other failures become a
 * false result.
 */
using MongoDB.Driver;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Database;

public class MongoDbConnectionTester
{
    public static async Task<TestConnectionOutput> TestConnectionAsync(TestConnectionInput input,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var mongoUrlBuilder = new MongoUrlBuilder(input.ConnectionString)
            {
                ConnectTimeout = TimeSpan.FromSeconds(input.TimeoutAsSeconds),
                ServerSelectionTimeout = TimeSpan.FromSeconds(input.TimeoutAsSeconds)
            };

            var mongoClient = new MongoClient(mongoUrlBuilder.ToMongoUrl());
            // Listing names is what actually contacts the server, because constructing MongoClient
            // alone does not fail for an unreachable host.
            await mongoClient.ListDatabaseNamesAsync(cancellationToken);
            return new TestConnectionOutput(true);
        }
        catch (OperationCanceledException)
        {
             return new TestConnectionOutput(true, null, true);
        }
        catch
        {
            // Every other exception yields this fixed message, so the driver's own error text is
            // not passed on, unlike in TestConnectionWithDatabaseCheckAsync.
            return new TestConnectionOutput(false, "Could not connect to the MongoDB Server. Please ensure the MongoDB Server is up and your connection string is correct!");
        }
    }

    /// <summary>
    /// Tests the connection with database and table existence checking.
    /// </summary>
    public static async Task<TestConnectionOutput> TestConnectionWithDatabaseCheckAsync(TestConnectionInput input,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Build MongoDB connection settings
            var mongoUrlBuilder = new MongoUrlBuilder(input.ConnectionString)
            {
                ConnectTimeout = TimeSpan.FromSeconds(input.TimeoutAsSeconds),
                ServerSelectionTimeout = TimeSpan.FromSeconds(input.TimeoutAsSeconds)
            };

            var databaseName = mongoUrlBuilder.DatabaseName;
            var client = new MongoClient(mongoUrlBuilder.ToMongoUrl());

            // Check if database exists
            var databaseNames = await (await client.ListDatabaseNamesAsync(cancellationToken)).ToListAsync(cancellationToken);
            var databaseExists = !string.IsNullOrEmpty(databaseName) && databaseNames.Contains(databaseName);

            bool hasCollections = false;

            if (databaseExists)
            {
                // Check if database has collections
                var database = client.GetDatabase(databaseName);
                var collectionNames = await (await database.ListCollectionNamesAsync(cancellationToken: cancellationToken))
                    .ToListAsync(cancellationToken);
                // A single collection is enough. This value fills the slot that the relational
                // testers fill with their table check.
                hasCollections = collectionNames.Any();
            }

            return new TestConnectionOutput(
                true,
                null,
                false,
                databaseExists,
                hasCollections);
        }
        catch (OperationCanceledException)
        {
            return new TestConnectionOutput(true, null, true);
        }
        catch (Exception exception)
        {
            return new TestConnectionOutput(false, exception.Message);
        }
    }
}
