namespace melveVik.Shell.Properties;

[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.2.0.0")]
internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
    
    private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
    
    public static Settings Default {
        get {
            return defaultInstance;
        }
    }
    
    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("")]
    public string ThemeName {
        get {
            return ((string)(this["ThemeName"]));
        }
        set {
            this["ThemeName"] = value;
        }
    }

    [global::System.Configuration.ApplicationScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("mail.vendor.example")]
    public string ReportEmailHost {
        get {
            return ((string)(this["ReportEmailHost"]));
        }
    }

    [global::System.Configuration.ApplicationScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("report@vendor.example")]
    public string ReportEmail {
        get {
            return ((string)(this["ReportEmail"]));
        }
    }

    [global::System.Configuration.ApplicationScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("REPORT_EMAIL_PASSWORD")]
    public string ReportEmailPassword {
        get {
            return ((string)(this["ReportEmailPassword"]));
        }
    }

    [global::System.Configuration.ApplicationScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("465")]
    public int ReportEmailHostPort {
        get {
            return ((int)(this["ReportEmailHostPort"]));
        }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("telegram.config")]
    public string TelegramConfigFileName {
        get {
            return ((string)(this["TelegramConfigFileName"]));
        }
        set {
            this["TelegramConfigFileName"] = value;
        }
    }
    
    [global::System.Configuration.ApplicationScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("https://www.vendor.example/wp-json/wc/v3")]
    public string WooApiBaseUrl {
        get {
            return ((string)(this["WooApiBaseUrl"]));
        }
    }

    [global::System.Configuration.ApplicationScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("WOO_API_KEY")]
    public string WooApiKey {
        get {
            return ((string)(this["WooApiKey"]));
        }
    }

    [global::System.Configuration.ApplicationScopedSettingAttribute()]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("WOO_API_SECRET")]
    public string WooApiSecret {
        get {
            return ((string)(this["WooApiSecret"]));
        }
    }
    
    private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
    }
    
    private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
    }
}
