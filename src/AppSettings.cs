/*
 * Exposes one application-scoped string setting, ServerUrl, through a single shared settings
 * object; reads go through the ApplicationSettingsBase indexer, and when configuration supplies no
 * value the default is LicenseManager.LicenseServerUrl.
 */
namespace Licensing
{
    using System.Configuration;
    using System.Runtime.CompilerServices;

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute(), global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed class AppSettings : global::System.Configuration.ApplicationSettingsBase
    {

        /// <summary>
        /// Synchronized wraps the instance, so the one object handed out by Default can be read
        /// from several threads.
        /// </summary>
        private static AppSettings defaultInstance = ((AppSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new AppSettings())));

        public static AppSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(LicenseManager.LicenseServerUrl)]
        public string ServerUrl
        {
            get
            {
                return ((string)(this["ServerUrl"]));
            }
        }
    }
}
