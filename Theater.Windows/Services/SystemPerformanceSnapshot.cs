/*
 * Carries one immutable reading of CPU, GPU and RAM figures.
 */
namespace Theater.Windows.Services;

/// <summary>
/// Each figure may be null, so readers must handle absence.
/// </summary>
public readonly record struct SystemPerformanceSnapshot(double? Cpu, double? Gpu, double? Ram);
