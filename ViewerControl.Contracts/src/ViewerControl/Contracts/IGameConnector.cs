/*
 * Connector contract: Start and Stop run the link, TrySendEffect returns false with a reason on
 * refusal, and three events report connection, status and diagnostics.
 */
using System; using System.Collections.Generic;
namespace ViewerControl.Contracts {
    public interface IGameConnector : IDisposable {
        GameDescriptor Descriptor { get; } ConnectionInfo Connection { get; }
        IList<EffectDefinition> GetAvailableEffects();
        event EventHandler<ConnectionInfo> ConnectionChanged;
        event EventHandler<EffectStatus> StatusReceived;
        event EventHandler<DiagnosticEvent> Diagnostic;
        void Start(); void Stop(); bool TrySendEffect(EffectRequest request, out string reason); bool QueryStatus(string requestId);
    }
}
