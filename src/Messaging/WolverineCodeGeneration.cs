/*
 * Switches wolverine between loading pre-built handler classes and generating them when the
 * process runs the codegen command. It also adds a routing convention that contributes no routes.
 * Wolverine calls that convention's listener discovery with the runtime, which runs a check, in
 * static mode only, that every handler chain has an exported type of the same name in the
 * application assembly. When a type is missing, the check throws with the affected message types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JasperFx;
using JasperFx.CodeGeneration;
using Wolverine;
using Wolverine.Configuration;
using Wolverine.Runtime;
using Wolverine.Runtime.Routing;

namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// Wolverine code generation setup of a consuming TelmeRex service.
/// </summary>
internal static class WolverineCodeGeneration
{
    /// <summary>
    /// Configures wolverine to load its pre-generated handler code, except when running
    /// the <c>codegen</c> command.
    /// </summary>
    public static void Configure(WolverineOptions options)
    {
        // GetEntryAssembly can return null, and then the overload leaves wolverine's application
        // assembly unchanged.
        Configure(options, Assembly.GetEntryAssembly(), IsCodegenCommand());
    }

    /// <remarks>
    /// Internal for tests: <paramref name="isCodegenCommand"/> differentiates between:
    /// <list type="bullet">
    /// <item>the runtime, which loads the service's pre-generated handler code; and</item>
    /// <item>the <c>codegen</c> command, which generates the handler code dynamically.</item>
    /// </list>
    /// </remarks>
    internal static void Configure(WolverineOptions options, Assembly? applicationAssembly, bool isCodegenCommand)
    {
        if (applicationAssembly is not null)
        {
            options.ApplicationAssembly = applicationAssembly;
        }

        options.CodeGeneration.TypeLoadMode =
            isCodegenCommand ? TypeLoadMode.Dynamic : TypeLoadMode.Static;

        // Registered only so that DiscoverListeners, which wolverine calls with the runtime,
        // triggers the handler check.
        options.RouteWith(new HandlersCheck());
    }

    /// <summary>
    /// Fails fast when the service's pre-generated wolverine handler code is missing or
    /// outdated. Without dynamic code generation, a handler class that AddWolverine cannot
    /// locate just makes its chains unroutable, i.e. messages would be silently lost.
    /// </summary>
    public static void EnsureHandlersExist(IWolverineRuntime runtime)
    {
        var options = runtime.Options;
        if (options.CodeGeneration.TypeLoadMode is not TypeLoadMode.Static)
        {
            return;
        }

        // Generated classes are matched by simple type name only, so a chain passes when any
        // exported type with its TypeName exists.
        var generated = options.CodeGeneration.ApplicationAssembly
            .ExportedTypes
            .Select(type => type.Name)
            .ToHashSet();

        // The cast to WolverineRuntime reaches its handler graph; another IWolverineRuntime
        // implementation would throw InvalidCastException here.
        var missing = ((WolverineRuntime)runtime).Handlers.AllChains()
            .Where(chain => !generated.Contains(chain.TypeName))
            .Select(chain => $"{chain.MessageType.FullName}")
            .ToList();

        if (missing.Count == 0)
        {
            return;
        }

        var assemblyName = options.CodeGeneration.ApplicationAssembly.GetName().Name;
        throw new InvalidOperationException(
            $"The pre-generated Wolverine handler code in {assemblyName} is missing or outdated, " +
            $"it has no handler for: {string.Join("; ", missing)}. " +
            "Run 'dotnet run -- codegen write' in the service project before building it.");
    }

    /// <summary>
    /// Argument zero is the program path and is skipped; any later argument equal to codegen,
    /// ignoring case, selects dynamic mode.
    /// </summary>
    private static bool IsCodegenCommand() =>
        Environment.GetCommandLineArgs().Skip(1).Any(arg => string.Equals(arg, "codegen", StringComparison.OrdinalIgnoreCase));

    private sealed class HandlersCheck : IMessageRoutingConvention
    {
        public void DiscoverListeners(IWolverineRuntime runtime, IReadOnlyList<Type> handledMessageTypes)
        {
            EnsureHandlersExist(runtime);
        }

        /// <summary>
        /// No senders are returned, so this convention never changes where messages go.
        /// </summary>
        public IEnumerable<Endpoint> DiscoverSenders(Type messageType, IWolverineRuntime runtime) =>
            [];
    }
}
