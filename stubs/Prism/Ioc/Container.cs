// Stand-in for Prism.Ioc (Prism.Core / Prism.DryIoc): the container interfaces, their generic
// extension methods and a small reflection-based container. Loads no WPF type.
using System.Reflection;

namespace Prism.Ioc
{
    /// <summary>
    /// Prism's IContainerProvider also has Resolve overloads that take extra parameters, and
    /// CreateScope. This stub has only these two lookups.
    /// </summary>
    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, string name);
    }

    /// <summary>
    /// Prism's IContainerRegistry has many more members, such as named instances, IsRegistered and
    /// scoped registration. This stub has only these four.
    /// </summary>
    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry Register(Type from, Type to, string name);

        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterInstance(Type type, object instance);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }

    /// <summary>
    /// Registrations are keyed by service type and name (null for unnamed); a later registration
    /// of the same key replaces the earlier one. Unregistered concrete classes are built through
    /// the constructor with the most resolvable parameters.
    /// </summary>
    public class PrismContainer : IContainerExtension
    {
        private sealed class Registration
        {
            public Type ImplementationType;
            public bool IsSingleton;
            public object Instance;
        }

        private readonly Dictionary<(Type, string), Registration> _registrations = new();

        [ThreadStatic]
        private static HashSet<Type> _constructing;

        public PrismContainer()
        {
            RegisterInstance(typeof(IContainerProvider), this);
            RegisterInstance(typeof(IContainerRegistry), this);
            RegisterInstance(typeof(IContainerExtension), this);
        }

        public IContainerRegistry Register(Type from, Type to) => Register(from, to, null);

        public IContainerRegistry Register(Type from, Type to, string name) =>
            Add(from, name, new Registration { ImplementationType = to });

        public IContainerRegistry RegisterSingleton(Type from, Type to) =>
            Add(from, null, new Registration { ImplementationType = to, IsSingleton = true });

        public IContainerRegistry RegisterInstance(Type type, object instance) =>
            Add(type, null, new Registration { ImplementationType = instance.GetType(), IsSingleton = true, Instance = instance });

        public object Resolve(Type type) => Resolve(type, null);

        public object Resolve(Type type, string name)
        {
            Registration registration;
            lock (_registrations)
            {
                _registrations.TryGetValue((type, name), out registration);
            }

            if (registration == null)
            {
                if (name != null)
                {
                    throw new InvalidOperationException($"Nothing is registered as {type.Name} under the name '{name}'.");
                }

                return Construct(type);
            }

            if (!registration.IsSingleton)
            {
                return Construct(registration.ImplementationType);
            }

            lock (registration)
            {
                return registration.Instance ??= Construct(registration.ImplementationType);
            }
        }

        private IContainerRegistry Add(Type type, string name, Registration registration)
        {
            lock (_registrations)
            {
                _registrations[(type, name)] = registration;
            }

            return this;
        }

        private bool IsRegistered(Type type)
        {
            lock (_registrations)
            {
                return _registrations.ContainsKey((type, null));
            }
        }

        private bool CanResolve(ParameterInfo parameter)
        {
            Type type = parameter.ParameterType;
            return parameter.HasDefaultValue || IsRegistered(type) ||
                   (type.IsClass && !_constructing.Contains(type) && !type.IsAbstract && type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type) &&
                    type.GetConstructors().Length > 0);
        }

        private object Construct(Type type)
        {
            if (type.IsAbstract || type.IsInterface)
            {
                throw new InvalidOperationException($"Cannot resolve {type.FullName}: it is not registered and is not a concrete class.");
            }

            // A type being built is not resolvable for its own parameters (e.g. a copy constructor).
            _constructing ??= new HashSet<Type>();
            if (!_constructing.Add(type))
            {
                throw new InvalidOperationException($"Cannot resolve {type.FullName}: its constructor dependencies are circular.");
            }

            try
            {
                return Construct(type, type.GetConstructors());
            }
            finally
            {
                _constructing.Remove(type);
            }
        }

        private object Construct(Type type, ConstructorInfo[] constructors)
        {
            ConstructorInfo constructor = constructors
                .OrderByDescending(ctor => ctor.GetParameters().Length)
                .FirstOrDefault(ctor => ctor.GetParameters().All(CanResolve));
            if (constructor == null)
            {
                throw new InvalidOperationException($"Cannot resolve {type.FullName}: no public constructor has resolvable parameters.");
            }

            object[] arguments = constructor.GetParameters()
                .Select(parameter => parameter.HasDefaultValue && !IsRegistered(parameter.ParameterType)
                    ? parameter.DefaultValue
                    : Resolve(parameter.ParameterType))
                .ToArray();
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }

    public static class ContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));
    }

    public static class ContainerRegistryExtensions
    {
        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry) =>
            registry.RegisterSingleton(typeof(T), typeof(T));

        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom =>
            registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance) =>
            registry.RegisterInstance(typeof(T), instance);

        /// <summary>Views are registered as named objects; a later registration of the same name wins.</summary>
        public static IContainerRegistry RegisterForNavigation(this IContainerRegistry registry, Type viewType, string name) =>
            registry.Register(typeof(object), viewType, name);

        public static IContainerRegistry RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string name = null)
        {
            Prism.Mvvm.ViewModelLocationProvider.Register(typeof(TView), typeof(TViewModel));
            return registry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
        }
    }

    /// <summary>The application's container, for code that XAML creates (view-model wiring, regions).</summary>
    internal static class ContainerLocator
    {
        /// <summary>
        /// Prism's ContainerLocator is public, and its Container is read-only and set through
        /// SetContainerExtension. Here the container is assigned directly.
        /// </summary>
        public static IContainerProvider Container { get; set; }
    }
}
