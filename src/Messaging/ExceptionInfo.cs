/*
 * Holds an exception's type, message, stack trace and full text as plain data for fault notices.
 */
namespace telmeRex.ServicePlatform.Messaging;

public sealed record ExceptionInfo(string ExceptionType, string Message, string? StackTrace, string? FullText = null)
{
	public static ExceptionInfo From(Exception exception) => new(
		exception.GetType().FullName ?? exception.GetType().Name,
		exception.Message,
		exception.StackTrace,
		exception.ToString());

	/// <summary>
	/// Prefers FullText; otherwise rebuilds "Type: Message" with the stack trace on a new line.
	/// </summary>
	public override string ToString() => FullText ?? $"{ExceptionType}: {Message}{(StackTrace is not null ? Environment.NewLine + StackTrace : string.Empty)}";
}
