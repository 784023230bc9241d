/*
 * Reverses one registration made by IProductInstaller.RegisterAsync and reports whether that
 * worked.
 */
namespace BriviNia.Core.Interfaces;

public interface IRegistrationUndo
{
    Task<bool> UndoAsync();
}
