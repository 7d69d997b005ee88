/*
 * Declares a settings contract: database options, integer selection indices, cut presets, and
 * Load/Save alongside a settings file path.
 */
using System.Collections.Generic;

namespace PrivaTia.Core.Abstractions
{
    public enum DatabaseProvider
    {
        Sqlite = 0,
        Postgres = 1,
    }

    public interface IAppSettings
    {
        DbConnectionOptions Db { get; set; }

        int ThemeIndex { get; set; }

        bool AutoOpenMaps { get; set; }

        int StartupOrderMode { get; set; }

        int DefaultGoalIndex { get; set; }

        int DefaultStrategyIndex { get; set; }

        IReadOnlyList<CutPresetItem> Presets { get; }

        int DefaultPresetIndex { get; set; }

        /// <summary>
        /// Presets has no setter; the list and its default index change together here.
        /// </summary>
        void UpdatePresets(IReadOnlyList<CutPresetItem> presets, int defaultIndex);

        string SettingsFilePath { get; }

        void Load();
        void Save();
    }
}
