/*
 * A staged message: its CLR type name, JSON payload, creation time, publish time (null while
 * pending) and failed attempts.
 */
namespace telmeRex.ServicePlatform.Messaging;

public class OutboxMessage
{
    public Guid     Id          { get; set; }
    public string?  Type        { get; set; }
    public string?  Payload     { get; set; }
    public DateTime CreatedAt   { get; set; }
    public DateTime? ProcessedAt { get; set; }
    public int      RetryCount  { get; set; }
}
