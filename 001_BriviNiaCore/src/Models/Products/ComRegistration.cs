namespace BriviNia.Core.Models.Products;

/// <remarks>
/// For <see cref="ComComponentKind.TorsavanAddInBuiltIn"/>, <paramref name="Clsid"/> and
/// <paramref name="ProgId"/> are runtime-resolved from the assembly manifest's
/// ComRegistrationData — the policy leaves them null and lets the executor inject
/// assembly-specific values.
///
/// <paramref name="Managed"/> is populated by the external-add-in path
/// (<see cref="ComComponentKind.ExternalComHost"/>) when the consuming add-in's .csproj
/// sets <c>BriviNiaManaged=true</c>. The executor uses it to write the
/// LauncherManaged=1 + CodeBase + Win32Assembly surface; the build-time
/// BriviNia.Build.ComRegistrationAttribute reader populates it at launcher
/// startup. Null means the add-in builds as standard RegAsm-style.
/// </remarks>
public sealed record ComRegistration(
    string        Clsid,
    string        ProgId,
    string        ComHostDll,
    string        OfficeApp,
    string        FriendlyName,
    string        Description,
    int           LoadBehavior = 3,
    string?       Manifest  = null,
    ManagedComServer? Managed = null);
