namespace TapiOutlook2016
{
    using System;
    
    
    /// <summary>
    ///    Represents the globally available ObjectModel code objects.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
    internal sealed partial class Globals
    {
        
        private Globals()
        {
        }
        
        private static Microsoft.Office.Tools.Outlook.Factory _factory;

        private static TapiOutlook _TapiOutlook;
        
        internal static TapiOutlook TapiOutlook
        {
            get
            {
                return _TapiOutlook;
            }
            set
            {
                if ((_TapiOutlook == null))
                {
                    _TapiOutlook = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        /// <summary>
        ///   Gets the Microsoft.Office.Tools.Outlook.Factory instance that represents the
        //      context-specific factory for the document.
        /// </summary>
        internal static Microsoft.Office.Tools.Outlook.Factory Factory
        {
            get
            {
                return _factory;
            }
            set
            {
                if ((_factory == null))
                {
                    _factory = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        private static ThisRibbonCollection _ThisRibbonCollection;
        
        /// <summary>
        ///   Gets the collection of ribbons contained in all open Outlook windows.
        /// </summary>
        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if ((_ThisRibbonCollection == null))
                {
                    _ThisRibbonCollection = new ThisRibbonCollection(_factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }
        
        private static ThisFormRegionCollection _ThisFormRegionCollection;
        
        /// <summary>
        ///   Gets the collection of form regions contained in all open Outlook forms.
        /// </summary>
        internal static ThisFormRegionCollection FormRegions
        {
            get
            {
                if ((_ThisFormRegionCollection == null))
                {
                    _ThisFormRegionCollection = new ThisFormRegionCollection(TapiOutlook.GetFormRegions());
                }
                return _ThisFormRegionCollection;
            }
        }
    }
}
