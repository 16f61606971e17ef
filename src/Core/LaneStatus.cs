/*
 * Defines LaneStatus: a lane's level, reason, short label and event counts.
 */
namespace BrivoRo.Core;

public readonly record struct LaneStatus(HealthLevel Level, string Reason, string ShortLabel, int Count, int CriticalCount, int WarningCount);
