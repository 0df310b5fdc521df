/*
 * Describes one effect a connector can offer, as a settable property bag with no validation;
 * GetAvailableEffects and GetEffectCatalog both return lists of these.
 */
using System.Collections.Generic;

namespace ViewerControl.Contracts {
    public sealed class EffectDefinition {
        public string EffectId { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Loosely typed: schema values are arbitrary objects, and the dictionary stays null unless
        /// it is assigned.
        /// </summary>
        public Dictionary<string, object> ParameterSchema { get; set; }
        /// <summary>
        /// Both timings are in milliseconds, and an unset value is zero.
        /// </summary>
        public int CooldownMs { get; set; }
        public int DurationMs { get; set; }
        public string ExecutionKind { get; set; }
        /// <summary>
        /// Typed as object, so callers must check the runtime type before reading it.
        /// </summary>
        public object Cost { get; set; }
        public bool Queueable { get; set; }
        public bool Retryable { get; set; }
        public string[] UnsafeStates { get; set; }
        public bool Available { get; set; }
        public string TestingStatus { get; set; }
        public string KnownRisks { get; set; }
        public string RestoreBehavior { get; set; }
        public string StackingBehavior { get; set; }
        public string AvailabilityStatus { get; set; }
        public string UnavailableReason { get; set; }
        public string TargetType { get; set; }
        public string SyncPolicy { get; set; }
        public string ImplementationStatus { get; set; }
        public bool AdminOnly { get; set; }
        public bool DeveloperOnly { get; set; }
    }
}
