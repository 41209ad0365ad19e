// Plain stand-in for Outlook, Office and the VSTO runtime, which make a host program that is not
// here and not served. It holds only the types the Ol2007Host add-in uses. OutlookAddInBase lets
// its host (stubs/OutlookHost) make the calls VSTO makes: start-up, RequestService, shutdown.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public interface Application { }
    public interface Explorer { }
    public interface Inspector { }
}

namespace Microsoft.Office.Core
{
    [System.Runtime.InteropServices.Guid("a948e539-b198-4dab-b5c6-bbf69d049dfc")]
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI { }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    public enum RibbonControlSize
    {
        RibbonControlSizeRegular = 0,
        RibbonControlSizeLarge = 1
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int pOrder) { }
    }
}

namespace Microsoft.Office.Tools
{
    public class CustomTaskPaneCollection : IDisposable
    {
        /// <summary>
        /// The real collection holds the task panes added to it. This stub holds none, and these
        /// methods do nothing.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { }
    }

    /// <summary>
    /// The data cache of a document; an add-in has none, so DataHost is null.
    /// </summary>
    public class CachedDataHost
    {
        public bool IsCacheInitialized { get { return false; } }
        public void FillCachedData(object pHostItem) { }
        public void StartCaching(object pHostItem, string pMember) { }
        public void StopCaching(object pHostItem, string pMember) { }
        public bool IsCached(object pHostItem, string pMember) { return false; }
        public bool NeedsFill(object pHostItem, string pMember) { return false; }
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public class RibbonFactory { }

    public class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory pFactory) { }

        protected T GetRibbonContextCollection<T>(object pWindow) where T : RibbonCollectionBase
        {
            // VSTO returns the ribbons of the given window. This stub ignores the window and
            // returns itself.
            return (T)this;
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public interface IFormRegion { }

    public class FormRegionCollectionBase : List<IFormRegion>
    {
        public FormRegionCollectionBase(IList<IFormRegion> pList) : base(pList) { }
    }

    public class Factory
    {
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider pServiceProvider, object pHostContext, string pPrimaryCookie, string pIdentifier, object pContainer)
        {
            return new CustomTaskPaneCollection();
        }

        public Microsoft.Office.Tools.Ribbon.RibbonFactory GetRibbonFactory()
        {
            return new Microsoft.Office.Tools.Ribbon.RibbonFactory();
        }
    }

    public class OutlookAddInBase
    {
        private readonly IServiceProvider mServiceProvider;

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        public OutlookAddInBase(Factory pFactory, IServiceProvider pServiceProvider, string pPrimaryCookie, string pIdentifier)
        {
            mServiceProvider = pServiceProvider;
        }

        protected CachedDataHost DataHost { get { return null; } }

        /// <summary>Start-up as VSTO makes it.</summary>
        public void HostStartup()
        {
            Initialize();
            InitializeDataBindings();
            FinishInitialization();
        }

        /// <summary>What Office asks the add-in for, such as IRibbonExtensibility.</summary>
        public object HostRequestService(Guid pServiceGuid)
        {
            return RequestService(pServiceGuid);
        }

        public void HostShutdown()
        {
            OnShutdown();
        }

        protected virtual void Initialize() { }
        protected virtual void FinishInitialization() { }
        protected virtual void InitializeDataBindings() { }

        protected virtual object RequestService(Guid pServiceGuid)
        {
            return null;
        }

        protected void OnStartup()
        {
            if (Startup != null) Startup(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            if (Shutdown != null) Shutdown(this, EventArgs.Empty);
        }

        /// <summary>The host's object of the given type, from the host's service provider.</summary>
        protected T GetHostItem<T>(Type pType, string pIdentifier)
        {
            return (T)mServiceProvider.GetService(pType);
        }

        protected void BeginInit() { }
        protected void EndInit() { }

        public IList<IFormRegion> GetFormRegions()
        {
            return new List<IFormRegion>();
        }

        public object GetFormRegions(object pWindow, Type pCollectionType)
        {
            return Activator.CreateInstance(pCollectionType, new object[] { GetFormRegions() });
        }
    }
}
