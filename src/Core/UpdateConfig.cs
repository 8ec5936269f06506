using System;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace WPFPasterEditor.Core
{
    public class UpdateConfig
    {
        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("last_update")]
        public string LastUpdate { get; set; }

        [JsonPropertyName("database")]
        public DatabaseConfig Database { get; set; }

        [JsonPropertyName("templates")]
        public ZipModuleConfig Templates { get; set; }

        [JsonPropertyName("template_images")]
        public ZipModuleConfig TemplateImages { get; set; }

        [JsonPropertyName("content")]
        public ZipModuleConfig Content { get; set; }

        [JsonPropertyName("prinoroDatabase")]
        public ZipModuleConfig PrinoroDatabase { get; set; }

        [JsonPropertyName("app")]
        public AppConfig App { get; set; }
    }
}
