// Stand-in for Prism.Modularity (Prism.Core): module catalog and a module manager that builds each
// module from the container and initialises it after its dependencies. Loads no WPF type.
using System.Collections.ObjectModel;
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }

    /// <summary>
    /// Prism also has OnDemand. Here WhenAvailable is the only mode, and Run initialises every
    /// catalog module whatever its mode says.
    /// </summary>
    public enum InitializationMode
    {
        WhenAvailable
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(string moduleName)
        {
            ModuleName = moduleName;
        }

        public string ModuleName { get; }
    }

    public class ModuleInfo
    {
        public string ModuleName { get; set; }

        /// <summary>Assembly-qualified type name of the IModule class.</summary>
        public string ModuleType { get; set; }

        public InitializationMode InitializationMode { get; set; }

        public Collection<string> DependsOn { get; set; } = new();
    }

    /// <summary>
    /// Prism's IModuleCatalog also exposes Modules, Initialize and dependency queries. This stub
    /// has only AddModule.
    /// </summary>
    public interface IModuleCatalog
    {
        IModuleCatalog AddModule(ModuleInfo moduleInfo);
    }

    internal class ModuleCatalog : IModuleCatalog
    {
        private readonly List<ModuleInfo> _modules = new();

        public IEnumerable<ModuleInfo> Modules => _modules;

        public IModuleCatalog AddModule(ModuleInfo moduleInfo)
        {
            _modules.Add(moduleInfo);
            return this;
        }
    }

    internal class ModuleManager
    {
        private readonly ModuleCatalog _catalog;
        private readonly IContainerExtension _container;

        public ModuleManager(ModuleCatalog catalog, IContainerExtension container)
        {
            _catalog = catalog;
            _container = container;
        }

        /// <summary>
        /// Initialises every module (and the modules it depends on) once, in
        /// dependency order: RegisterTypes, then OnInitialized. Throws on an unknown dependency or a cycle.
        /// </summary>
        public void Run()
        {
            var done = new HashSet<string>();
            var visiting = new HashSet<string>();
            foreach (ModuleInfo module in _catalog.Modules.ToList())
            {
                Initialize(module, done, visiting);
            }
        }

        private void Initialize(ModuleInfo moduleInfo, HashSet<string> done, HashSet<string> visiting)
        {
            if (done.Contains(moduleInfo.ModuleName))
            {
                return;
            }

            if (!visiting.Add(moduleInfo.ModuleName))
            {
                throw new InvalidOperationException($"Module '{moduleInfo.ModuleName}' is part of a dependency cycle.");
            }

            foreach (string dependency in moduleInfo.DependsOn ?? new Collection<string>())
            {
                ModuleInfo dependencyInfo = _catalog.Modules.FirstOrDefault(m => m.ModuleName == dependency)
                    ?? throw new InvalidOperationException($"Module '{moduleInfo.ModuleName}' depends on '{dependency}', which is not in the catalog.");
                Initialize(dependencyInfo, done, visiting);
            }

            Type moduleType = Type.GetType(moduleInfo.ModuleType, true);
            var module = (IModule)_container.Resolve(moduleType);
            module.RegisterTypes(_container);
            module.OnInitialized(_container);
            visiting.Remove(moduleInfo.ModuleName);
            done.Add(moduleInfo.ModuleName);
        }
    }
}
