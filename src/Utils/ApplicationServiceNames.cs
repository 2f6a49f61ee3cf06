/*
 * Holds casing variants of one service name; only the required CamelCase and KebabCase appear in
 * ToString, and the other two may be left unset.
 */
namespace telmeRex.ServicePlatform.Utils;

public readonly record struct ApplicationServiceNames
{
    public required string CamelCase { get; init; }
    public required string KebabCase { get; init; }
    public string BackgroundServicesName { get; init; }
    public string PascalCase { get; init; }

    public override string ToString() => $"CamelCase: {CamelCase}, KebabCase: {KebabCase}";
}
