using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;

namespace CrmTapiNotifier.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [DebuggerNonUserCode()]
    public class Resources
    {

        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("CrmTapiNotifier.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string CRMServeristnichterreichbar
        {
            get
            {
                return ResourceManager.GetString("CRMServeristnichterreichbar", resourceCulture);
            }
        }

        public static string Konfiguration_bearbeiten
        {
            get
            {
                return ResourceManager.GetString("Konfiguration_bearbeiten", resourceCulture);
            }
        }

        public static string MenuItemTapiDatasetClick_CrmTapiNotifier
        {
            get
            {
                return ResourceManager.GetString("MenuItemTapiDatasetClick_CrmTapiNotifier", resourceCulture);
            }
        }

        public static string Tapi_Protokolle_anzeigen
        {
            get
            {
                return ResourceManager.GetString("Tapi_Protokolle_anzeigen", resourceCulture);
            }
        }

        public static string TapiIncallLog
        {
            get
            {
                return ResourceManager.GetString("TapiIncallLog", resourceCulture);
            }
        }

        public static string Telefonie_Einstellungen
        {
            get
            {
                return ResourceManager.GetString("Telefonie_Einstellungen", resourceCulture);
            }
        }

        public static string Telefonie_Überwachung_aus
        {
            get
            {
                return ResourceManager.GetString("Telefonie_Überwachung_aus", resourceCulture);
            }
        }

        public static string Telefonie_Überwachung_beenden
        {
            get
            {
                return ResourceManager.GetString("Telefonie_Überwachung_beenden", resourceCulture);
            }
        }

        public static string Telefonie_Überwachung_ein
        {
            get
            {
                return ResourceManager.GetString("Telefonie_Überwachung_ein", resourceCulture);
            }
        }

        public static string Telefonie_Überwachung_Log
        {
            get
            {
                return ResourceManager.GetString("Telefonie_Überwachung_Log", resourceCulture);
            }
        }

        public static string TelefonieUeberwachung
        {
            get
            {
                return ResourceManager.GetString("TelefonieUeberwachung", resourceCulture);
            }
        }
    }
}
