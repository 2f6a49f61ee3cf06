/*
 * Turns a configured name, the entry assembly name or a type name into PascalCase, camelCase and
 * kebab-case variants, plus an optional name with a background-services prefix. The prefix applies
 * when the assembly's file location, or the process path if that location is empty, contains a
 * BackgroundServices folder. Dot-qualified names go through BuildNamingPascal, which picks
 * segments differently for background-services projects, while type names keep only their last
 * segment. The camel and kebab forms are always derived from the PascalCase result.
 */
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace telmeRex.ServicePlatform.Utils;

/// <summary>
/// Naming variants for a service. Path and type naming ignores dots and treats each token as PascalCase:
/// e.g. BackgroundServices.Payment.Api → PascalCase PaymentApi, camelCase paymentApi,
/// kebab payment-api, BackgroundServices name background-services-payment-api.
/// </summary>
public static class ApplicationServiceName
{
    private const string BackgroundServicesFolderSegment = "BackgroundServices";

    /// <summary>
    /// Uses <c>RabbitMQ:InstrumentationServiceName</c> when set; otherwise <c>OpenTelemetry:ServiceName</c> or <c>ServiceName</c>.
    /// Falls back to the entry assembly name when configuration has no override.
    /// </summary>
    public static ApplicationServiceNames FromConfiguration(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // The first key with a non-null value ends the chain even if that value is blank; a blank
        // value then falls back to the assembly name instead of trying the next key.
        var fromConfig = configuration["RabbitMQ:InstrumentationServiceName"]
                         ?? configuration["OpenTelemetry:ServiceName"]
                         ?? configuration["ServiceName"];
        var assembly = Assembly.GetEntryAssembly();
        // This is computed before the branch, so configured names also get the background prefix
        // when the binary sits under a BackgroundServices folder.
        var fromBackgroundServices = IsBackgroundServicesPath(assembly);

        if (!string.IsNullOrWhiteSpace(fromConfig))
            return CreateFromDotQualifiedName(fromConfig.Trim(), fromBackgroundServices);

        // When there is no entry assembly, the app domain's friendly name is used instead.
        var name = assembly?.GetName().Name ?? AppDomain.CurrentDomain.FriendlyName;
        return CreateFromDotQualifiedName(name, fromBackgroundServices);
    }

    /// <summary>Uses the entry assembly simple name, e.g. BackgroundServices.Payment.Api → PaymentApi.</summary>
    public static ApplicationServiceNames FromEntryAssembly()
    {
        var assembly = Assembly.GetEntryAssembly();
        var name = assembly?.GetName().Name ?? AppDomain.CurrentDomain.FriendlyName;
        return CreateFromDotQualifiedName(name, IsBackgroundServicesPath(assembly));
    }

    public static ApplicationServiceNames FromType(Type type, bool? fromBackgroundServicesProject = null)
    {
        ArgumentNullException.ThrowIfNull(type);
        // An explicit flag overrides the path check on the type's assembly.
        var inBackground = fromBackgroundServicesProject ?? IsBackgroundServicesPath(type.Assembly);
        var qualified = GetDotQualifiedTypeName(type);
        var parts = qualified.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            throw new InvalidOperationException("Type qualified name has no segments.");

        // Only the last segment is used, so Namespace.Outer+Inner yields Inner.
        return CreateFromSingleIdentifier(parts[^1], inBackground);
    }

    internal static ApplicationServiceNames FromDotQualifiedName(string dotQualifiedName, bool fromBackgroundServicesProject) =>
        CreateFromDotQualifiedName(dotQualifiedName, fromBackgroundServicesProject);

    public static bool PathIndicatesBackgroundServices(string? filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return false;
        // Backslashes are normalised so Windows paths match. The segment must be a whole folder
        // between slashes, so a folder named /BackgroundServicesX/ does not match.
        var normalized = filePath.Replace('\\', '/');
        return normalized.Contains($"/{BackgroundServicesFolderSegment}/", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsBackgroundServicesPath(Assembly? assembly) =>
        PathIndicatesBackgroundServices(string.IsNullOrEmpty(assembly?.Location) ? Environment.ProcessPath : assembly!.Location);

    private static string GetDotQualifiedTypeName(Type type)
    {
        var name = type.FullName;
        if (string.IsNullOrEmpty(name))
        {
            // FullName is null for generic type parameters and some open generic types, so the
            // name is rebuilt from Namespace and Name.
            var simple = StripGenericArity(type.Name);
            return string.IsNullOrEmpty(type.Namespace) ? simple : $"{type.Namespace}.{simple}";
        }

        // Type arguments are dropped and the generic arity is cut from each nested part as '+' is
        // swapped for '.', so List`1 becomes List, Outer`1+Inner becomes Outer.Inner and nested
        // types split like namespaces.
        return string.Join('.', name.Split('[')[0].Split('+').Select(StripGenericArity));
    }

    private static string StripGenericArity(string name)
    {
        var index = name.IndexOf('`', StringComparison.Ordinal);
        return index < 0 ? name : name[..index];
    }

    /// <summary>No dot segmentation; acronym stays one PascalCase token.</summary>
    private static ApplicationServiceNames CreateFromSingleIdentifier(string identifier, bool fromBackgroundServicesProject)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);
        var pascal = ToPascalSegment(identifier);
        // Only the first character is lowercased, so HTTPClient becomes hTTPClient, while its
        // kebab form is http-client.
        var camel = char.ToLowerInvariant(pascal[0]) + pascal[1..];
        var kebab = PascalCaseToKebabCaseLower(pascal);
        var bg = fromBackgroundServicesProject ? "background-services-" + kebab : null;

        return new ApplicationServiceNames
        {
            PascalCase = pascal,
            CamelCase = camel,
            KebabCase = kebab,
            BackgroundServicesName = bg
        };
    }

    private static ApplicationServiceNames CreateFromDotQualifiedName(string dotQualifiedName, bool fromBackgroundServicesProject)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dotQualifiedName);
        // RemoveEmptyEntries drops empty parts, so "..Api" gives the single segment Api.
        var segments = dotQualifiedName.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // Reached by a name made only of dots, such as "...".
        if (segments.Length == 0)
            throw new ArgumentException("Qualified name must contain at least one segment.", nameof(dotQualifiedName));

        var pascalCase = BuildNamingPascal(segments, fromBackgroundServicesProject);
        var camelCase = char.ToLowerInvariant(pascalCase[0]) + pascalCase[1..];
        var kebab = PascalCaseToKebabCaseLower(pascalCase);
        var bg = fromBackgroundServicesProject ? "background-services-" + kebab : null;

        return new ApplicationServiceNames
        {
            PascalCase = pascalCase,
            CamelCase = camelCase,
            KebabCase = kebab,
            BackgroundServicesName = bg
        };
    }

    /// <summary>
    /// In a background-services project, every segment after the first is joined, so
    /// BackgroundServices.Payment.Api becomes PaymentApi. Otherwise only the second segment is
    /// used, so Root.Payment.Api becomes Payment. A single segment is used on its own in both
    /// cases.
    /// </summary>
    private static string BuildNamingPascal(string[] segments, bool fromBackgroundServicesProject)
    {
        if (fromBackgroundServicesProject)
        {
            if (segments.Length >= 2)
                return string.Concat(segments.Skip(1).Select(ToPascalSegment));
            return ToPascalSegment(segments[0]);
        }

        return ToPascalSegment(segments.Length >= 2 ? segments[1] : segments[0]);
    }

    /// <summary>
    /// Uppercases only the first character and keeps the rest, so payment becomes Payment and API
    /// stays API.
    /// </summary>
    private static string ToPascalSegment(string segment) =>
        char.ToUpperInvariant(segment[0]) + segment[1..];

    /// <summary>Converts PascalCase to kebab-case with acronym-aware word breaks (no accidental one-letter segments).</summary>
    private static string PascalCaseToKebabCaseLower(string pascalCase)
    {
        // A hyphen goes before an uppercase letter that follows a lowercase letter or is followed
        // by one. So PaymentApi becomes payment-api, and in XMLParser only the P starts a new
        // word, giving xml-parser.
        ReadOnlySpan<char> chars = pascalCase.AsSpan();
        var builder = new StringBuilder(pascalCase.Length + 8);
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (char.IsUpper(c))
            {
                if (i > 0)
                {
                    var prevLower = char.IsLower(chars[i - 1]);
                    var nextLower = i + 1 < chars.Length && char.IsLower(chars[i + 1]);
                    if (prevLower || nextLower)
                        builder.Append('-');
                }

                builder.Append(char.ToLowerInvariant(c));
            }
            else
            {
                builder.Append(char.ToLowerInvariant(c));
            }
        }

        return builder.ToString();
    }
}
