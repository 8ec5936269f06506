namespace WPFPasterEditor
{
    /// <summary>
    /// A Caja Express host that answered discovery and passed the HTTP connection test.
    /// </summary>
    public sealed class CajaDiscoveredHost
    {
        public string Endpoint { get; set; }
        public string ServerInstanceId { get; set; }
        public string NodeCode { get; set; }
        public string MachineName { get; set; }

        /// <summary>
        /// Shown in the connection window's list: the machine (or node) name and its address.
        /// </summary>
        public string DisplayName
            => (string.IsNullOrWhiteSpace(MachineName) ? NodeCode ?? "Caja Express" : MachineName) + " (" + Endpoint + ")";
    }
}
