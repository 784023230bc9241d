/*
 * Offers two ways to bring the launcher window forward: a plain one and an account variant.
 */
namespace BriviNia.Core.Interfaces;

public interface ILauncherWindowSurfacer
{
    void Surface();

    void SurfaceAccount();
}
