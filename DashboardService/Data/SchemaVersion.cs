/*
 * Entity for a row of the _schema_version table, keyed by ID.
 */
#nullable disable

namespace DashboardService.Data;

public class SchemaVersion
{
    public int ID { get; set; }

    public int Version { get; set; }

    public DateTime AppliedAt { get; set; }

    public string ScriptName { get; set; }
}
