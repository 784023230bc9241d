/*
 * Pairs a navigate-by-page-tag request with an event that announces navigation requests.
 */
namespace BriviNia.Core.Interfaces;

public interface INavigationService
{
    void NavigateTo(string pageTag);

    event EventHandler<NavigationRequestedEventArgs>? NavigationRequested;
}
