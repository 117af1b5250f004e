// Stand-in for the Office add-in runtime (Microsoft.Office.Tools.*, Microsoft.Office.Core.IRibbonControl and the
// VSTO StartupObject attribute), which exists only inside Office. It creates the add-in's [StartupObject] class,
// hands it the host's Application and drives its lifecycle in the runtime's order: construct, Initialize,
// InitializeDataBindings, the ribbon request, FinishInitialization (which raises Startup), and OnShutdown when the
// host closes. The stand-in Outlook program (stubs/Outlook) calls it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { }
    }
}

namespace Microsoft.Office.Core
{
    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
    }

    /// <summary>The host's side of IRibbonUI: it tells the host which control to ask again (null: all).</summary>
    public class RibbonUI : IRibbonUI
    {
        private readonly Action<string> invalidated;
        public RibbonUI(Action<string> invalidated) { this.invalidated = invalidated; }
        public void Invalidate() => invalidated(null);
        public void InvalidateControl(string ControlID) => invalidated(ControlID);
    }
}

namespace Microsoft.Office.Tools
{
    public class CustomTaskPaneCollection : IDisposable
    {
        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { }
    }

    public interface ICachedDataHost
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public class RibbonFactory { }

    public class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory) { }
        protected T GetRibbonContextCollection<T>(object context) where T : RibbonCollectionBase => (T)this;
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public interface IFormRegion { }

    public class FormRegionCollectionBase : ReadOnlyCollection<IFormRegion>
    {
        public FormRegionCollectionBase(IList<IFormRegion> list) : base(list) { }
    }

    public class Factory : IServiceProvider
    {
        private readonly Interop.Outlook.Application application;
        public Factory(Interop.Outlook.Application application) { this.application = application; }

        public RibbonFactory GetRibbonFactory() => new RibbonFactory();

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(object host, object hostContext,
            string primaryCookie, string identifier, object container) => new CustomTaskPaneCollection();

        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(application) ? application : null;

        /// <summary>Creates the [StartupObject] class of the add-in assembly, as the runtime does on load.</summary>
        public static OutlookAddInBase CreateAddIn(Assembly addIn, Interop.Outlook.Application application)
        {
            var type = addIn.GetTypes().First(t => t.IsDefined(typeof(Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute)));
            var factory = new Factory(application);
            return (OutlookAddInBase)Activator.CreateInstance(type, factory, factory);
        }
    }

    public abstract class OutlookAddInBase
    {
        private readonly IServiceProvider serviceProvider;
        private IRibbonExtensibility ribbonExtensibility;

        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            this.serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected ICachedDataHost DataHost => null;
        protected virtual void Initialize() { }
        protected virtual void InitializeDataBindings() { }
        protected virtual void FinishInitialization() => OnStartup();
        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)serviceProvider.GetService(type);
        protected void BeginInit() { }
        protected void EndInit() { }

        internal IList<IFormRegion> GetFormRegions() => new List<IFormRegion>();
        internal object GetFormRegions(object window, Type collectionType) => Activator.CreateInstance(collectionType, GetFormRegions());

        /// <summary>The host loads the add-in: Initialize, then InitializeDataBindings.</summary>
        public void RunInitialize()
        {
            Initialize();
            InitializeDataBindings();
        }

        /// <summary>The host asks for the ribbon; returns its XML. RibbonObject then holds the callbacks.</summary>
        public string RequestRibbon(string ribbonId)
        {
            ribbonExtensibility = CreateRibbonExtensibilityObject();
            return ribbonExtensibility?.GetCustomUI(ribbonId);
        }

        public object RibbonObject => ribbonExtensibility;
        public void RunStartup() => FinishInitialization();
        public void RunShutdown() => OnShutdown();
    }
}
