/*
 * Holds four user-scoped settings in one process-wide instance wrapped by Synchronized. Each
 * property reads and writes the base indexer under its own name through nameof. The attribute
 * defaults apply until a value is saved: False for the flags and an empty string for the texts.
 */
using System.Configuration;

namespace MarketExplorerWinForms.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized returns a thread-safe wrapper, cast back to Settings for typed access.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DarkTheme
        {
            get => (bool)this[nameof(DarkTheme)];
            set => this[nameof(DarkTheme)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RememberMe
        {
            get => (bool)this[nameof(RememberMe)];
            set => this[nameof(RememberMe)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SavedUserName
        {
            get => (string)this[nameof(SavedUserName)];
            set => this[nameof(SavedUserName)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SavedPassword
        {
            get => (string)this[nameof(SavedPassword)];
            set => this[nameof(SavedPassword)] = value;
        }
    }
}
