/*
 * Identifies a game implementation; ToString joins DisplayName and Implementation with a spaced
 * dash.
 */
namespace ViewerControl.Contracts {
    public sealed class GameDescriptor {
        public string GameId { get; set; }
        public string DisplayName { get; set; }
        public string Implementation { get; set; }
        public override string ToString() { return DisplayName + " — " + Implementation; }
    }
}
