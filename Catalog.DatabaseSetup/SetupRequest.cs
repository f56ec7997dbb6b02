/*
 * Carries an optional PostgreSQL admin password for database setup, possibly null.
 */
namespace Catalog.DatabaseSetup;

public class SetupRequest
{
    public string? PostgresPassword { get; set; }
}
