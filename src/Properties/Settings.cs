namespace AppSharingSettings.Properties
{
    /// <summary>
    /// The user settings of the library, kept by ApplicationSettingsBase in the user's user.config.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// The user id sent with analytics events; null until it is set.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string Username
        {
            get
            {
                return ((string)(this["Username"]));
            }
            set
            {
                this["Username"] = value;
            }
        }

        /// <summary>
        /// Base64 text of the DataContract XML list of unsent analytics events (EventQueue).
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string UnrecordedAnalyticsEvents
        {
            get
            {
                return ((string)(this["UnrecordedAnalyticsEvents"]));
            }
            set
            {
                this["UnrecordedAnalyticsEvents"] = value;
            }
        }

        /// <summary>
        /// The URL of the analytics collector that AnalyticsSender.SendEvent posts to.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://analytics.example/record_batch_events")]
        public string AnalyticsUrl
        {
            get
            {
                return ((string)(this["AnalyticsUrl"]));
            }
            set
            {
                this["AnalyticsUrl"] = value;
            }
        }
    }
}
