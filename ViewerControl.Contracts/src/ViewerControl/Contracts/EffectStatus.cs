using System; using System.Collections.Generic;
namespace ViewerControl.Contracts {
    /// <summary>
    /// One status report for a request. State is plain text (STARTED, COMPLETED, FAILED, …) and
    /// Data carries optional extras such as remaining_ms for timed effects.
    /// </summary>
    public sealed class EffectStatus : EventArgs {
        public string RequestId { get; set; } public string EffectId { get; set; } public string GameId { get; set; }
        public string State { get; set; } public string Code { get; set; } public string Message { get; set; }
        public Dictionary<string, object> Data { get; set; }
    }
}
