/*
 * Gives typed, read-only access to application-scoped settings: a whitelist string, a block span
 * in hours, a block hit count, a log category filter and a firewall rule name. Each value comes
 * from the application configuration file. When the file has no value, the DefaultSettingValue
 * attribute on that property supplies it.
 */
namespace TorriTra.RDPGuard.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialised.
        /// Default hands out this one shared instance.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// The property has only a getter because application-scoped settings cannot be changed at
        /// runtime through this class.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("192.168.178.1,192.168.178.2")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string WhiteList {
            get {
                // The value comes back as a single comma-separated string, so splitting it is left
                // to the caller.
                return ((string)(this["WhiteList"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("24")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public int BlockSpanHours {
            get {
                // The indexer returns object. The settings infrastructure has already converted
                // the configured text to int from the property type, so this cast only unboxes it.
                return ((int)(this["BlockSpanHours"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public int BlockHitCount {
            get {
                return ((int)(this["BlockHitCount"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("65534")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public int LogCategoryFilter {
            get {
                return ((int)(this["LogCategoryFilter"]));
            }
        }
        
        /// <summary>
        /// This is the name of the rule that firewall code looks up or creates.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("RDPGuard Blocks")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string FirewallRuleName {
            get {
                return ((string)(this["FirewallRuleName"]));
            }
        }
    }
}
