/*
 * A messaging outbox row holding a serialized payload, its type name, its creation time, the time
 * it was processed, and a retry counter.
 */
using System;

namespace telmeRex.ServicePlatform.Messaging;

public class OutboxMessage
{
    public Guid Id { get; set; }
    public string Type { get; set; } = null!;
    public string Payload { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public DateTime? ProcessedAt { get; set; }
    public int RetryCount { get; set; }
}
