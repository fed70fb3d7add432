namespace Captain_EPM_Addin.Properties
{
    /// <summary>
    /// The add-in's user settings (what Settings.settings would generate). Both are user-scoped and
    /// empty by default: each caller then applies its own default provider and model.
    /// </summary>
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AiProvider
        {
            get { return ((string)(this["AiProvider"])); }
            set { this["AiProvider"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AiModel
        {
            get { return ((string)(this["AiModel"])); }
            set { this["AiModel"] = value; }
        }
    }
}
