using System;
using Torsavan.Product.Core.Ai.Interfaces;
using Torsavan.Product.Core.Ai.Mcp.Resources;
using Torsavan.Product.Core.Ai.Mcp.Tools;
using Torsavan.Product.Core.Ai.Models;
using Torsavan.Product.Core.Ai.Registries;
using Torsavan.Product.Core.Ai.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ModelContextProtocol.Server;

namespace Torsavan.Product.Core.Ai.Mcp;

/// <summary>
/// DI integration for <see cref="TorsavanMcpServer"/>.
///
/// A host that owns an <see cref="IServiceCollection"/> calls
/// <see cref="AddTorsavanAiMcpServer"/> exactly once during
/// configuration.
///
/// Capability negotiation: the MCP surface is tools + resources
/// only; prompts / roots / sampling are not registered.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the singleton <see cref="TorsavanMcpServer"/>
    /// plus its dependency graph:
    /// - <see cref="TorsavanMcpServerOptions"/> (snapshot).
    /// - <see cref="TorsavanKindRegistry"/> and
    ///   <see cref="TorsavanStyleRegistries"/> from the options.
    /// - <see cref="ClientProvenance"/> from the options.
    /// - A <see cref="ThreadMarshaller"/> bound to the calling
    ///   thread's synchronization context.
    /// - The default <see cref="IOverrideWriter"/>, unless the
    ///   host already registered a different one before this
    ///   call (TryAddSingleton semantics).
    /// - The <see cref="TurnLifecycle"/> singleton.
    /// - The ModelContextProtocol server with the tool and
    ///   resource types.
    ///
    /// The options, registries and server use
    /// <c>AddSingleton</c>; the override writer uses
    /// <c>TryAddSingleton</c> so the host can ship a custom
    /// writer earlier in the chain without being overwritten.
    /// </summary>
    public static IServiceCollection AddTorsavanAiMcpServer(
        this IServiceCollection services,
        System.Action<TorsavanMcpServerOptions> configure)
    {
        // Both guards run before configure is invoked, so a null callback never leaves a
        // half-built options object.
        if (services is null) throw new System.ArgumentNullException(nameof(services));
        if (configure is null) throw new System.ArgumentNullException(nameof(configure));

        var options = new TorsavanMcpServerOptions();
        configure(options);
        // Validation runs before any registration, so invalid options leave the collection
        // unchanged.
        options.Validate();

        // Capture the registering host's UI thread so every tool
        // call's store mutation can be marshalled back to it.
        // Hosts without a synchronization context get a marshaller
        // that runs work inline.
        ThreadMarshaller marshaller = ThreadMarshaller.CaptureCurrent();

        // Registered as an instance, so every resolution returns this same options object that
        // configure filled in.
        services.AddSingleton(options);
        // The registries and provenance are registered by their runtime instances, so the
        // TurnLifecycle factory below and other consumers share one object each.
        services.AddSingleton(options.KindRegistry);
        services.AddSingleton(options.StyleRegistries);
        services.AddSingleton(options.ClientProvenance);
        // The marshaller is the one captured above on the registering thread; resolving it later
        // on another thread does not re-capture.
        services.AddSingleton(marshaller);

        // Override writer (writes object.overrides on commit) —
        // host may pre-register its own before this runs.
        services.TryAddSingleton<IOverrideWriter, DefaultOverrideWriter>();

        // Turn lifecycle — per-process singleton built from the
        // registered document store, override writer and change
        // event sink plus the values carried by the options.
        services.AddSingleton<TurnLifecycle>(sp =>
        {
            // Document store and change event sink are required but not registered here; the host
            // must register them or the first TurnLifecycle resolution throws.
            var documentStore = sp.GetRequiredService<IDocumentStore>();
            var overrideWriter = sp.GetRequiredService<IOverrideWriter>();
            var changeEventSink = sp.GetRequiredService<IChangeEventSink>();
            // Registries and product id are read from the captured options object rather than the
            // provider, so a later registration of another registry is ignored here.
            var kindRegistry = options.KindRegistry;
            var styleRegistries = options.StyleRegistries;
            var productId = options.ProductId;
            var clientProvenance = options.ClientProvenance;
            // Resolved with GetService, so a missing layout validator or TimeProvider is passed as
            // null instead of failing resolution.
            var layoutValidator = sp.GetService<ILayoutValidator>();
            // Optional — null when no adopter is registered.
            var editAdopter = sp.GetService<IUnrecordedEditAdopter>();
            return new TurnLifecycle(
                documentStore,
                overrideWriter,
                changeEventSink,
                kindRegistry,
                styleRegistries,
                productId,
                clientProvenance,
                layoutValidator,
                sp.GetService<System.TimeProvider>(),
                options.IdFactory,
                editAdopter);
        });

        // The MCP server itself.
        services.AddSingleton<TorsavanMcpServer>();

        // ModelContextProtocol SDK registration of the tool and
        // resource types. The arrays are typed as type lists so the type-list overloads bind,
        // not the generic ones that would take the array itself as the target object.
        services
            .AddMcpServer()
            .WithTools((System.Collections.Generic.IEnumerable<System.Type>)new[]
            {
                typeof(NodeTools),
                typeof(EdgeTools),
                typeof(GroupTools),
                typeof(StyleTools),
                typeof(HistoryTools),
            })
            .WithResources((System.Collections.Generic.IEnumerable<System.Type>)new[] { typeof(DocumentResources) });

        // Returned for chaining; calling this method twice adds a second set of singleton
        // registrations for the same types.
        return services;
    }
}
