/*
 * Lists the kinds of updatable component: the Velopack launcher, a Velopack product, or core
 * native code.
 */
namespace BriviNia.Core.Models.Updates;

public enum UpdateComponentKind
{
    VelopackLauncher,

    VelopackProduct,

    CoreNative,
}
