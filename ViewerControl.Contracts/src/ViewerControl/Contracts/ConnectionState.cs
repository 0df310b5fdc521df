/*
 * Event payloads for connector notifications: ConnectionInfo holds the phase and session details,
 * DiagnosticEvent a level and message, and RequestEvent wraps one EffectRequest.
 */
using System; namespace ViewerControl.Contracts {
    /// <summary>
    /// Disconnected is the first member, so an unset ConnectionPhase value is Disconnected.
    /// </summary>
    public enum ConnectionPhase { Disconnected, Connecting, Handshaking, Connected }
    public sealed class ConnectionInfo : EventArgs { public ConnectionPhase Phase { get; set; } public string GameId { get; set; } public string SessionId { get; set; } public string ModVersion { get; set; } public string Message { get; set; } }
    public sealed class DiagnosticEvent : EventArgs { public string Level { get; set; } public string Message { get; set; } }
    public sealed class RequestEvent : EventArgs { public EffectRequest Request { get; set; } }
}
