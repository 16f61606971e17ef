/*
 * One tracked event from a system log or a sensor, kept in memory and in the history file.
 */
using System.Text.Json.Serialization;

namespace BrivoRo.Core;

public sealed class HealthEvent
{
    public DateTime Time { get; init; }

    public Severity Severity { get; init; }

    public string Category { get; init; } = "";

    /// <summary>Short plain-English banner title.</summary>
    public string Title { get; init; } = "";

    /// <summary>One or two plain-English sentences of what happened.</summary>
    public string Summary { get; init; } = "";

    /// <summary>The practical next step.</summary>
    public string NextStep { get; init; } = "";

    public string Provider { get; init; } = "";

    public int EventId { get; init; }

    public long? RecordId { get; init; }

    public string? Details { get; init; }

    /// <summary>
    /// Dedup identity: round-trip time, provider, event id, record id and title; a null RecordId
    /// leaves its segment empty, so the title tells apart sensor events from one reading.
    /// </summary>
    public string Key => $"{Time:o}|{Provider}|{EventId}|{RecordId}|{Title}";
}
