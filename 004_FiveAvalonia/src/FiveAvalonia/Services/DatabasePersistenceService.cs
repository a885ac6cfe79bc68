/*
 * Checks that the loaded database has a source folder, then runs its synchronous Save on the
 * thread pool. A false result becomes an IOException naming the default XML file and folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

public sealed class DatabasePersistenceService : IDatabasePersistenceService
{
    public async Task SaveAsync(INCELL_DB database, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (string.IsNullOrWhiteSpace(database.BasePath))
        {
            throw new InvalidOperationException("The loaded database does not have a source folder.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked only before the save starts; once Save is running it is not
        // interrupted.
        if (!await Task.Run(database.Save).ConfigureAwait(false))
        {
            throw new IOException($"Could not save {INCELL_DB.DefaultDBXMLName} under {database.BasePath}.");
        }
    }
}
