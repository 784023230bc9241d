namespace OfficePlatform.Implementation.NetOffice
{
    /// <summary>
    /// Seam over a <c>PowerPointApi.Application</c> COM instance providing the app-level method
    /// calls that <see cref="Handlers.ApplicationHandler" /> makes directly on the COM object —
    /// distinct from property reads routed through the generic
    /// <c>IApplication&lt;object&gt;</c> interface, which stays on the live instance.
    /// <para>
    /// The only production implementation lives in
    /// <c>PowerPointClientSource/ApplicationHandler.cs</c>; the abstraction exists purely to let
    /// the handler be driven by a test fake without a live PowerPoint COM session.
    /// </para>
    /// </summary>
    internal interface IApplicationComSource
    {
        /// <summary>Calls <c>Application.StartNewUndoEntry(label)</c>.</summary>
        void InvokeStartNewUndoEntry(string label);

        /// <summary>Calls <c>Application.CommandBars.ExecuteMso(commandId)</c>.</summary>
        void InvokeExecuteMso(string commandId);
    }
}
