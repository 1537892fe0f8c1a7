// Stand-in for the VSTO runtime and Outlook's object model (Microsoft.Office.Tools.*, Microsoft.Office.Interop.Outlook,
// Microsoft.VisualStudio.Tools.Applications.Runtime), none of which any registry serves: only what TapiOutlook2016
// calls. A host (stubs/OutlookHost) creates the add-in with a Factory and a service provider that hands out the
// Outlook Application, and runs its lifecycle through IEntryPoint, as VSTO's runtime does.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; private set; }
    }

    /// <summary>The entry through which the host runs an add-in's lifecycle.</summary>
    public interface IEntryPoint
    {
        void Initialize();
        void InitializeDataBindings();
        void FinishInitialization();
        void OnShutdown();
    }

    /// <summary>The add-in's cache of data members; the stand-in host keeps none.</summary>
    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }
}

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Empty in this stub, unlike Outlook's Application, which carries the whole object model.
    /// </summary>
    public class Application
    {
    }

    public class Inspector
    {
    }

    public class Explorer
    {
    }
}

namespace Microsoft.Office.Tools
{
    /// <summary>
    /// This collection holds no task panes, and its init and dispose do nothing, unlike VSTO's.
    /// </summary>
    public class CustomTaskPaneCollection : ISupportInitialize, IDisposable
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public class RibbonFactory
    {
    }

    public abstract class RibbonCollectionBase
    {
        private readonly RibbonFactory _factory;

        protected RibbonCollectionBase(RibbonFactory factory)
        {
            _factory = factory;
        }

        /// <summary>The ribbons of one Outlook window: a collection of the same type for that window.</summary>
        protected T GetRibbonContextCollection<T>(object window) where T : RibbonCollectionBase
        {
            // Each call returns a new, empty collection built from the factory alone, and the
            // window is ignored, whereas VSTO returns the ribbons of that window.
            return (T)Activator.CreateInstance(typeof(T), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, new object[] { _factory }, null);
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    using Microsoft.VisualStudio.Tools.Applications.Runtime;

    public interface IFormRegion
    {
    }

    public abstract class FormRegionCollectionBase : System.Collections.ObjectModel.ReadOnlyCollection<IFormRegion>
    {
        protected FormRegionCollectionBase(IList<IFormRegion> list) : base(list)
        {
        }
    }

    public class Factory
    {
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(object host, object hostContext, string primaryCookie, string identifier, object container)
        {
            return new CustomTaskPaneCollection();
        }

        public Microsoft.Office.Tools.Ribbon.RibbonFactory GetRibbonFactory()
        {
            return new Microsoft.Office.Tools.Ribbon.RibbonFactory();
        }
    }

    public abstract class OutlookAddInBase : ISupportInitialize, IEntryPoint
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly List<IFormRegion> _formRegions = new List<IFormRegion>();

        /// <summary>
        /// The factory, primaryCookie and identifier are ignored here; only the service provider is
        /// kept.
        /// </summary>
        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected ICachedDataProvider DataHost
        {
            get { return (ICachedDataProvider)_serviceProvider.GetService(typeof(ICachedDataProvider)); }
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void InitializeDataBindings()
        {
        }

        protected virtual void OnStartup()
        {
            if (Startup != null) Startup(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            if (Shutdown != null) Shutdown(this, EventArgs.Empty);
        }

        protected T GetHostItem<T>(Type type, string cookie)
        {
            // The cookie is ignored; the item is whatever the service provider returns for the
            // type.
            return (T)_serviceProvider.GetService(type);
        }

        /// <summary>
        /// This stub never adds a form region, so the list stays empty unless a caller adds one.
        /// </summary>
        public IList<IFormRegion> GetFormRegions()
        {
            return _formRegions;
        }

        public object GetFormRegions(object window, Type collectionType)
        {
            return Activator.CreateInstance(collectionType, new object[] { _formRegions });
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }

        void IEntryPoint.Initialize()
        {
            Initialize();
        }

        void IEntryPoint.InitializeDataBindings()
        {
            InitializeDataBindings();
        }

        void IEntryPoint.FinishInitialization()
        {
            FinishInitialization();
        }

        void IEntryPoint.OnShutdown()
        {
            OnShutdown();
        }
    }
}
