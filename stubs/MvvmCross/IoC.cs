// Stand-in for MvvmCross (IoC): one container with constructor injection, singletons and lazy singletons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MvvmCross.Base;
using MvvmCross.IoC;

namespace MvvmCross
{
    /// <summary>Entry point to the container: the same object as MvxSingleton&lt;IMvxIoCProvider&gt;.Instance.</summary>
    public static class Mvx
    {
        public static IMvxIoCProvider IoCProvider => MvxSingleton<IMvxIoCProvider>.Instance;
    }
}

namespace MvvmCross.Base
{
    /// <summary>The last constructed instance of a derived class is the one Instance returns.</summary>
    public abstract class MvxSingleton<TInterface> where TInterface : class
    {
        public static TInterface Instance { get; private set; }

        protected MvxSingleton()
        {
            Instance = this as TInterface;
        }
    }
}

namespace MvvmCross.IoC
{
    public interface IMvxIoCProvider
    {
        T Resolve<T>() where T : class;
        object Resolve(Type type);
        bool CanResolve(Type type);
        void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class;
        void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface;
        void LazyConstructAndRegisterSingleton(Type implementationType, params Type[] serviceTypes);
    }

    /// <summary>
    /// The container. Resolve gives the registered object, builds a lazy singleton on first use, or constructs an
    /// unregistered concrete class through its public constructor with the most resolvable parameters.
    /// </summary>
    public class MvxIoCProvider : MvxSingleton<IMvxIoCProvider>, IMvxIoCProvider
    {
        private readonly Dictionary<Type, Registration> _registrations = new Dictionary<Type, Registration>();

        /// <summary>Creates a new container, which becomes Mvx.IoCProvider.</summary>
        public static IMvxIoCProvider Initialize() => new MvxIoCProvider();

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            Registration registration;
            lock (_registrations)
                _registrations.TryGetValue(type, out registration);
            if (registration != null)
                return registration.Value;
            if (!IsConstructible(type))
                throw new InvalidOperationException("IoC: nothing is registered for " + type.FullName);
            return Construct(type);
        }

        public bool CanResolve(Type type)
        {
            lock (_registrations)
                if (_registrations.ContainsKey(type))
                    return true;
            return IsConstructible(type);
        }

        public void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class
        {
            var value = new Registration(theObject, null);
            lock (_registrations)
                _registrations[typeof(TInterface)] = value;
        }

        public void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface
            => LazyConstructAndRegisterSingleton(typeof(TType), typeof(TInterface));

        /// <summary>One instance, built on first resolve, shared by all the service types given.</summary>
        public void LazyConstructAndRegisterSingleton(Type implementationType, params Type[] serviceTypes)
        {
            var value = new Registration(null, () => Construct(implementationType));
            lock (_registrations)
                foreach (var serviceType in serviceTypes)
                    _registrations[serviceType] = value;
        }

        /// <summary>A registered object, or the factory that builds it once; a failed build is tried again next time.</summary>
        private sealed class Registration
        {
            private object _value;
            private readonly Func<object> _factory;

            public Registration(object value, Func<object> factory)
            {
                _value = value;
                _factory = factory;
            }

            public object Value
            {
                get
                {
                    lock (this)
                        return _value ??= _factory?.Invoke();
                }
            }
        }

        private static bool IsConstructible(Type type) =>
            type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && type != typeof(string)
            && type.GetConstructors().Length > 0;

        private object Construct(Type type)
        {
            var ctors = type.GetConstructors();
            if (ctors.Length == 0)
                throw new InvalidOperationException("IoC: " + type.FullName + " has no public constructor");
            // The constructor whose parameters can all be resolved, with the most parameters; else the longest one,
            // whose resolve then names what is missing.
            var ctor = ctors.Where(c => c.GetParameters().All(p => CanResolve(p.ParameterType) || p.HasDefaultValue))
                            .OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                       ?? ctors.OrderByDescending(c => c.GetParameters().Length).First();
            var args = ctor.GetParameters()
                           .Select(p => !CanResolve(p.ParameterType) && p.HasDefaultValue ? p.DefaultValue : Resolve(p.ParameterType))
                           .ToArray();
            try
            {
                return ctor.Invoke(args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }

    public static class MvxTypeExtensions
    {
        public class ServiceTypeAndImplementationTypePair
        {
            public ServiceTypeAndImplementationTypePair(List<Type> serviceTypes, Type implementationType)
            {
                ServiceTypes = serviceTypes;
                ImplementationType = implementationType;
            }

            public List<Type> ServiceTypes { get; }
            public Type ImplementationType { get; }
        }

        /// <summary>Non-abstract classes of the assembly that have a public constructor.</summary>
        public static IEnumerable<Type> CreatableTypes(this Assembly assembly) =>
            assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && t.GetConstructors().Length > 0);

        public static IEnumerable<Type> EndingWith(this IEnumerable<Type> types, string endingWith) =>
            types.Where(t => t.Name.EndsWith(endingWith, StringComparison.Ordinal));

        public static IEnumerable<ServiceTypeAndImplementationTypePair> AsInterfaces(this IEnumerable<Type> types) =>
            types.Select(t => new ServiceTypeAndImplementationTypePair(t.GetInterfaces().ToList(), t));

        /// <summary>Each implementation becomes one lazy singleton, registered under all its interfaces.</summary>
        public static void RegisterAsLazySingleton(this IEnumerable<ServiceTypeAndImplementationTypePair> pairs)
        {
            foreach (var pair in pairs)
                if (pair.ServiceTypes.Count > 0)
                    Mvx.IoCProvider.LazyConstructAndRegisterSingleton(pair.ImplementationType, pair.ServiceTypes.ToArray());
        }
    }
}
