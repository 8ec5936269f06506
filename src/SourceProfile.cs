/*
 * Describes one product data source: its type, identity, endpoint and enabled flag. The factory
 * reads this to build a provider.
 */
namespace WPFPasterEditor
{
    public sealed class SourceProfile
    {
        public string ProfileId { get; set; }
        public ProductSourceType SourceType { get; set; }
        public string DisplayName { get; set; }
        public string NodeCode { get; set; }
        public string Endpoint { get; set; }
        public string ExpectedServerInstanceId { get; set; }
        /// <summary>
        /// Profiles are enabled by default. The factory refuses to create a provider for a disabled
        /// one.
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Copies all seven properties. Each is a string, enum or bool, so changing the clone's
        /// properties never affects the original.
        /// </summary>
        public SourceProfile Clone()
            => new SourceProfile
            {
                ProfileId = ProfileId,
                SourceType = SourceType,
                DisplayName = DisplayName,
                NodeCode = NodeCode,
                Endpoint = Endpoint,
                ExpectedServerInstanceId = ExpectedServerInstanceId,
                IsEnabled = IsEnabled
            };
    }
}
