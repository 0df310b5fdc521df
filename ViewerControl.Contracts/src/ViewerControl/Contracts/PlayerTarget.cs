namespace ViewerControl.Contracts {
    /// <summary>A connected player an effect may target; "host" is the default target id.</summary>
    public sealed class PlayerTarget {
        public string Id { get; set; } public string DisplayName { get; set; }
        public override string ToString() { return string.IsNullOrEmpty(DisplayName) ? Id : DisplayName; }
    }
}
