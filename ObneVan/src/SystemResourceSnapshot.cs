/*
 * Holds one resource reading: optional CPU and memory figures, per-disk totals and the collection
 * time.
 */
using System.Diagnostics.CodeAnalysis;

namespace ObneVan;

public sealed record SystemResourceSnapshot(
    double? CpuPercent,
    long? MemoryTotalBytes,
    long? MemoryUsedBytes,
    [property: SuppressMessage(
        "Microsoft.Performance",
        "CA1819:PropertiesShouldNotReturnArrays",
        Justification = "Immutable snapshot array models bounded per-cycle disk aggregates.")]
    SystemDiskSnapshot[] Disks,
    DateTime CollectedAt);

/// <summary>
/// Used space follows as TotalBytes minus FreeBytes, so 500 and 120 give 380.
/// </summary>
public sealed record SystemDiskSnapshot(
    string Name,
    string Label,
    long TotalBytes,
    long FreeBytes);
