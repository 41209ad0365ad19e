namespace Ol2007Host
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using Microsoft.VisualStudio.Tools.Applications.Runtime;
    using Office = Microsoft.Office.Core;
    
    
    /// <summary>
    ///   Provides access to objects that are exposed to the Outlook solution by the add-in, and provides 
    ///   factories that can be used to create new instances of Outlook objects.
    /// </summary>
    [DebuggerNonUserCode()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
    internal sealed partial class Globals
    {
        private Globals()
        {
        }

        private static ThisAddIn _ThisAddIn;

        private static ThisRibbonCollection _ThisRibbonCollection;

        private static ThisFormRegionCollection _ThisFormRegionCollection;
        
        /// <summary>
        ///   Gets the object that is associated with the Outlook solution and provides access to other objects that
        ///   are exposed to the solution by the add-in.
        /// </summary>
        internal static ThisAddIn ThisAddIn
        {
            get
            {
                return _ThisAddIn;
            }
            set
            {
                if ((_ThisAddIn == null))
                {
                    _ThisAddIn = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        /// <summary>
        ///   Gets the factory that can be used to create new instances of supported Outlook objects.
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
        
        /// <summary>
        ///   Gets the object that provides access to the ribbons displayed in the Outlook UI.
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
        
        /// <summary>
        ///   Gets the object that provides access to the form regions displayed in the Outlook UI.
        /// </summary>
        internal static ThisFormRegionCollection FormRegions
        {
            get
            {
                if ((_ThisFormRegionCollection == null))
                {
                    _ThisFormRegionCollection = new ThisFormRegionCollection(ThisAddIn.GetFormRegions());
                }
                return _ThisFormRegionCollection;
            }
        }
        
        /// <summary>
        ///   Contains factory methods that can be used to create new instances of supported Outlook objects.
        /// </summary>
        private static Microsoft.Office.Tools.Outlook.Factory _factory;
    }
}
