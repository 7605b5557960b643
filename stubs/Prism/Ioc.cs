// Stand-in for Prism's container abstraction (Prism.Ioc and Prism.Unity's container extension),
// with the calls MelteNix makes. The container work is handed to the Unity container package.
using System;
using Prism.Ioc;
using Unity;
using Unity.Lifetime;

namespace Prism.Ioc
{
    /// <summary>
    /// Prism's IContainerProvider also resolves by name and with parameter overrides and can create
    /// scopes; only plain resolution by type is kept here.
    /// </summary>
    public interface IContainerProvider
    {
        object Resolve(Type type);

        T Resolve<T>();
    }

    /// <summary>
    /// Prism's registry also offers IsRegistered and named and scoped registrations, which are
    /// absent here.
    /// </summary>
    public interface IContainerRegistry
    {
        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;

        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        IContainerRegistry RegisterSingleton<T>();

        IContainerRegistry RegisterSingleton<T>(Func<IContainerProvider, object> factoryMethod);

        IContainerRegistry RegisterInstance<T>(T instance);
    }

    public static class ContainerLocator
    {
        public static IContainerProvider Container { get; private set; } = null!;

        public static IContainerProvider Current => Container;

        public static void SetContainerExtension(IContainerProvider container) => Container = container;
    }
}

namespace Prism.Unity
{
    public class UnityContainerExtension : IContainerRegistry, IContainerProvider
    {
        public IUnityContainer Instance { get; } = new UnityContainer();

        public object Resolve(Type type) => Instance.Resolve(type);

        public T Resolve<T>() => Instance.Resolve<T>();

        public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom
        {
            Instance.RegisterType<TFrom, TTo>();
            return this;
        }

        public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            Instance.RegisterSingleton<TFrom, TTo>();
            return this;
        }

        public IContainerRegistry RegisterSingleton<T>()
        {
            Instance.RegisterSingleton<T>();
            return this;
        }

        public IContainerRegistry RegisterSingleton<T>(Func<IContainerProvider, object> factoryMethod)
        {
            Instance.RegisterFactory<T>(_ => factoryMethod(this), new ContainerControlledLifetimeManager());
            return this;
        }

        public IContainerRegistry RegisterInstance<T>(T instance)
        {
            Instance.RegisterInstance(instance);
            return this;
        }
    }

    public static class PrismIocExtensions
    {
        public static IUnityContainer GetContainer(this IContainerProvider containerProvider) => ((UnityContainerExtension)containerProvider).Instance;
    }
}
