/*
 * Carries update metadata in settable properties: a version that reads "0.0.0" until assigned, a
 * timestamp, several string identifiers and an app version string.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO.Compression;

namespace WPFPasterEditor
{
    public class UpdateInfo
    {
        public string Version { get; set; } = "0.0.0";
        public DateTime LastUpdate { get; set; }
        public string DbId { get; set; }
        public string TplId { get; set; }
        public string ImagesZipId { get; set; }
        public string AppId { get; set; }
        public string AppVer { get; set; }
    }
}
