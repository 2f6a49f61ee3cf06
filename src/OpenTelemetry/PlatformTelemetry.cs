/*
 * Holds one named ActivitySource for tracing; a null, empty or whitespace name throws
 * ArgumentException at construction.
 */
using System.Diagnostics;

namespace telmeRex.ServicePlatform.OpenTelemetry;

public class PlatformTelemetry
{
    public ActivitySource ActivitySource { get; }

    public PlatformTelemetry(string sourceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceName);
        ActivitySource = new ActivitySource(sourceName);
    }
}
