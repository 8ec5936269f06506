/*
 * Keeps the selected product source as a profile inside the app configuration, loading the whole
 * config and, where needed, saving it on each call. Every entry point runs MigrateLegacySettings
 * first. It stamps the current config version and, when the selected id matches no stored profile,
 * builds one from the legacy SelectedServer text. Profiles are upserted by case-insensitive id,
 * and the public select methods return Clone() results. Saving a Caja Express profile forces its
 * display name to 'CAJA EXPRESS'.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WPFPasterEditor
{
    /// <summary>
    /// Source 主线是显式、稳定、可迁移的唯一数据源。
    /// </summary>
    public sealed class SourceProfileStore
    {
        /// <summary>
        /// Any stored config with a different version counts as changed on its next migration.
        /// </summary>
        public const int CurrentConfigVersion = 1;

        public SourceProfile GetSelectedProfile()
        {
            var config = AppConfig.Load();
            bool changed = MigrateLegacySettings(config);
            // The id match ignores case and skips null entries, the same rule that Upsert uses.
            var profile = config.SourceProfiles.FirstOrDefault(p => p != null && string.Equals(p.ProfileId, config.SelectedSourceProfileId, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
            {
                profile = CreateProfileFromLegacySelection(config.SelectedServer);
                Upsert(config, profile);
                config.SelectedSourceProfileId = profile.ProfileId;
                changed = true;
            }
            // Saves only when migration or profile creation changed something, so a plain read
            // does not rewrite the config.
            if (changed) AppConfig.Save(config);
            Log("selected", profile, "config");
            return profile.Clone();
        }

        public SourceProfile SelectLegacyDisplay(string selectedDisplay)
        {
            var config = AppConfig.Load();
            MigrateLegacySettings(config);
            var profile = CreateProfileFromLegacySelection(selectedDisplay);
            Upsert(config, profile);
            config.SelectedSourceProfileId = profile.ProfileId;
            // A blank selection stores the built profile's display name as SelectedServer, e.g.
            // null stores the offline profile's name.
            config.SelectedServer = string.IsNullOrWhiteSpace(selectedDisplay) ? profile.DisplayName : selectedDisplay;
            config.SourceProfileConfigVersion = CurrentConfigVersion;
            AppConfig.Save(config);
            Log("selected", profile, "ui-selection");
            return profile.Clone();
        }

        public SourceProfile SelectPrinoroOffline()
        {
            // Uses the legacy display path; CreateProfileFromLegacySelection turns this text into
            // the offline profile when IsPrinoroServer accepts it.
            return SelectLegacyDisplay("🗄️ 逸辰数据库");
        }

        public SourceProfile SelectCajaExpressAuto()
        {
            var config = AppConfig.Load();
            MigrateLegacySettings(config);
            // Prefers the current selection if it is Caja Express; otherwise reuses the only Caja
            // Express profile, or builds a default one when there are none or several.
            var selected = config.SourceProfiles.FirstOrDefault(p =>
                p != null && p.SourceType == ProductSourceType.CajaExpress && string.Equals(p.ProfileId, config.SelectedSourceProfileId, StringComparison.OrdinalIgnoreCase));
            if (selected == null)
            {
                var candidates = config.SourceProfiles.Where(p => p != null && p.SourceType == ProductSourceType.CajaExpress).ToList();
                selected = candidates.Count == 1 ? candidates[0] : new SourceProfile
                {
                    ProfileId = "cajaexpress-default",
                    SourceType = ProductSourceType.CajaExpress,
                    DisplayName = "CAJA EXPRESS",
                    IsEnabled = true
                };
            }
            // Works on a Clone() of the found profile rather than on the list entry itself.
            selected = selected.Clone();
            selected.DisplayName = "CAJA EXPRESS";
            SaveSelectedProfile(selected);
            return selected;
        }

        public SourceProfile SelectCajaExpress(string nodeCode, string endpoint)
        {
            // A blank node code falls back to 'CAJA'; the id is 'cajaexpress-' plus the segment
            // form of the code, e.g. 'Node 01' gives 'cajaexpress-node-01'.
            string code = string.IsNullOrWhiteSpace(nodeCode) ? "CAJA" : nodeCode.Trim();
            string id = "cajaexpress-" + ToProfileSegment(code);
            var config = AppConfig.Load();
            MigrateLegacySettings(config);
            // An existing profile with the same id contributes only its ExpectedServerInstanceId;
            // every other field comes from the arguments.
            var existing = config.SourceProfiles.FirstOrDefault(p => p != null && string.Equals(p.ProfileId, id, StringComparison.OrdinalIgnoreCase));
            var profile = new SourceProfile
            {
                ProfileId = id,
                SourceType = ProductSourceType.CajaExpress,
                DisplayName = "Caja Express · " + code,
                NodeCode = code,
                Endpoint = endpoint,
                ExpectedServerInstanceId = existing?.ExpectedServerInstanceId,
                IsEnabled = true
            };
            SaveSelectedProfile(profile);
            return profile.Clone();
        }

        public void SaveSelectedProfile(SourceProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            // The name is set on the caller's object as well, so the stored copy, SelectedServer
            // and the returned profile all read 'CAJA EXPRESS'.
            if (profile.SourceType == ProductSourceType.CajaExpress) profile.DisplayName = "CAJA EXPRESS";
            var config = AppConfig.Load();
            MigrateLegacySettings(config);
            Upsert(config, profile.Clone());
            config.SelectedSourceProfileId = profile.ProfileId;
            config.SelectedServer = profile.DisplayName;
            config.SourceProfileConfigVersion = CurrentConfigVersion;
            AppConfig.Save(config);
            Log("saved", profile, "profile");
        }

        public bool MigrateLegacySettings(AppConfig config)
        {
            if (config == null) return false;
            config.SourceProfiles = config.SourceProfiles ?? new List<SourceProfile>();
            // A version mismatch alone counts as a change, so GetSelectedProfile saves the stamped
            // version even when no profile is added.
            bool changed = config.SourceProfileConfigVersion != CurrentConfigVersion;
            config.SourceProfileConfigVersion = CurrentConfigVersion;
            // When the selected id already matches a stored profile, migration stops here and the
            // legacy text is ignored.
            if (config.SourceProfiles.FirstOrDefault(p => p != null && string.Equals(p.ProfileId, config.SelectedSourceProfileId, StringComparison.OrdinalIgnoreCase)) != null) return changed;
            var profile = CreateProfileFromLegacySelection(config.SelectedServer);
            Upsert(config, profile);
            config.SelectedSourceProfileId = profile.ProfileId;
            Log("migrated", profile, "legacy SelectedServer");
            return true;
        }

        internal static SourceProfile CreateProfileFromLegacySelection(string legacySelection)
        {
            // Blank legacy text defaults to the offline source's display text.
            string text = string.IsNullOrWhiteSpace(legacySelection) ? "🗄️ 逸辰数据库" : legacySelection.Trim();
            if (PrinoroProductService.IsPrinoroServer(text))
                return new SourceProfile { ProfileId = "prinoro-offline", SourceType = ProductSourceType.PrinoroOffline, DisplayName = "🗄️ 逸辰数据库", NodeCode = "OFFLINE", Endpoint = null, IsEnabled = true };
            // Any other text becomes a legacy SQL 2000 profile whose code is the text with its
            // marker symbols removed, e.g. '🖥️ SHOP-A' gives the code 'SHOP-A' and the id
            // 'legacy-sql2000-shop-a'.
            string code = CleanNodeCode(text);
            // Text made only of marker symbols falls back to 'UNKNOWN'.
            if (string.IsNullOrWhiteSpace(code)) code = "UNKNOWN";
            return new SourceProfile { ProfileId = "legacy-sql2000-" + ToProfileSegment(code), SourceType = ProductSourceType.LegacySql2000, DisplayName = text, NodeCode = code, Endpoint = code, IsEnabled = true };
        }

        private static void Upsert(AppConfig config, SourceProfile profile)
        {
            // Replaces the first entry with the same id (ignoring case) or appends, so the list
            // never gains a second entry for an id it already holds.
            int index = config.SourceProfiles.FindIndex(p => p != null && string.Equals(p.ProfileId, profile.ProfileId, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) config.SourceProfiles[index] = profile;
            else config.SourceProfiles.Add(profile);
        }

        private static string CleanNodeCode(string value)
        {
            return (value ?? string.Empty).Replace("🖥️", string.Empty).Replace("🖨️", string.Empty).Replace("⚫", string.Empty).Replace("🗄️", string.Empty).Trim();
        }
        private static string ToProfileSegment(string value)
        {
            // Lowercases the value, turns each character that is not a letter or digit into '-',
            // then trims dashes from both ends while keeping inner runs, e.g. 'A  B' gives 'a--b';
            // a null value throws.
            return new string(value.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        }
        private static void Log(string action, SourceProfile profile, string origin)
        {
        }
    }
}
