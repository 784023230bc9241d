using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace BriviNia.Core.Models.Updates;
/// <summary>
/// The bundled update-components manifest: a schema version and
/// the list of components the update manager handles.
/// </summary>
public sealed record UpdateComponentManifest(
    int SchemaVersion,
    IReadOnlyList<UpdateComponentEntry> Components);

/// <summary>
/// One row inside the manifest's components array.  Generic over
/// the kind so adding a new component type does not change the
/// shape of the contract.
/// </summary>
public sealed record UpdateComponentEntry(
    string Id,
    string DisplayName,
    UpdateComponentKind Kind,
    string? ProductId,
    bool RestartRequired,
    bool RespectsActivationState,
    int Order,
    bool UserVisible = true);
