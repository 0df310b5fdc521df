/*
 * One effect invocation passed to TrySendEffect; its RequestId is the key that QueryStatus later
 * takes.
 */
using System.Collections.Generic;
namespace ViewerControl.Contracts {
    public sealed class EffectRequest {
        public string RequestId { get; set; } public string GameId { get; set; } public string EffectId { get; set; }
        public Dictionary<string, object> Parameters { get; set; } public string Source { get; set; }
        /// <summary>
        /// ViewerCooldownMs is nullable, so null means no value was given, which differs from zero.
        /// </summary>
        public string DeliverySource { get; set; } public int? ViewerCooldownMs { get; set; }
        public Dictionary<string, object> Viewer { get; set; } public string Timestamp { get; set; }
        public string TargetPlayer { get; set; }
    }
}
