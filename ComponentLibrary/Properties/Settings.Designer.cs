namespace ComponentLibrary.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://tfshost.example:8080/Warehouse/v1.0/warehousecontroller.asmx")]
        public string ComponentLibrary_WarehouseService_ControllerService {
            get {
                return ((string)(this["ComponentLibrary_WarehouseService_ControllerService"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://portal.example/_vti_bin/Webs.asmx")]
        public string ComponentLibrary_vstsdev05_Webs {
            get {
                return ((string)(this["ComponentLibrary_vstsdev05_Webs"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://portal.example/_vti_bin/Views.asmx")]
        public string ComponentLibrary_vstsdev05_Views {
            get {
                return ((string)(this["ComponentLibrary_vstsdev05_Views"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://portal.example/_vti_bin/Versions.asmx")]
        public string ComponentLibrary_vstsdev05_Versions {
            get {
                return ((string)(this["ComponentLibrary_vstsdev05_Versions"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://portal.example/_vti_bin/UserGroup.asmx")]
        public string ComponentLibrary_vstsdev05_UserGroup {
            get {
                return ((string)(this["ComponentLibrary_vstsdev05_UserGroup"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://portal.example/_vti_bin/Permissions.asmx")]
        public string ComponentLibrary_vstsdev05_Permissions {
            get {
                return ((string)(this["ComponentLibrary_vstsdev05_Permissions"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://portal.example/_vti_bin/Alerts.asmx")]
        public string ComponentLibrary_vstsdev05_Alerts {
            get {
                return ((string)(this["ComponentLibrary_vstsdev05_Alerts"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://portal.example/_vti_bin/Forms.asmx")]
        public string ComponentLibrary_vstsdev05_Forms {
            get {
                return ((string)(this["ComponentLibrary_vstsdev05_Forms"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://portal.example/RebuilderService/rebuilderService.asmx")]
        public string ComponentLibrary_RebuildService_RebuilderService {
            get {
                return ((string)(this["ComponentLibrary_RebuildService_RebuilderService"]));
            }
        }
    }
}
