// Stand-in for MvvmCross (IoC): the static Mvx.IoCProvider and a container with singletons, lazy
// singletons and per-resolve types built by constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.IoC;

namespace MvvmCross
{
    public static class Mvx
    {
        public static IMvxIoCProvider IoCProvider { get; internal set; }
    }
}

namespace MvvmCross.IoC
{
    public interface IMvxIoCProvider
    {
        T Resolve<T>() where T : class;
        bool TryResolve<T>(out T resolved) where T : class;
        void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class;
        void RegisterSingleton<TInterface>(Func<TInterface> theConstructor) where TInterface : class;
        void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom;
        T IoCConstruct<T>() where T : class;
        object IoCConstruct(Type type);
    }

    public class MvxIoCProvider : IMvxIoCProvider
    {
        readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();

        /// <summary>
        /// Creates a fresh container and makes it Mvx.IoCProvider.
        /// </summary>
        public static IMvxIoCProvider Initialize()
        {
            var provider = new MvxIoCProvider();
            Mvx.IoCProvider = provider;
            return provider;
        }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        object Resolve(Type type)
        {
            if (!TryGetFactory(type, out var factory))
                throw new InvalidOperationException($"Failed to resolve type {type.FullName}: it is not registered");
            return factory();
        }

        public bool TryResolve<T>(out T resolved) where T : class
        {
            resolved = null;
            if (!TryGetFactory(typeof(T), out var factory))
                return false;
            resolved = (T)factory();
            return true;
        }

        bool CanResolve(Type type) => TryGetFactory(type, out _);

        public void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class
            => Register(typeof(TInterface), () => theObject);

        public void RegisterSingleton<TInterface>(Func<TInterface> theConstructor) where TInterface : class
        {
            var lazy = new Lazy<TInterface>(theConstructor);
            Register(typeof(TInterface), () => lazy.Value);
        }

        public void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom
            => Register(typeof(TFrom), () => IoCConstruct(typeof(TTo)));

        public T IoCConstruct<T>() where T : class => (T)IoCConstruct(typeof(T));

        /// <summary>
        /// Builds type with the public constructor, most parameters first, whose parameters are all
        /// registered.
        /// </summary>
        public object IoCConstruct(Type type)
        {
            var constructor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p => CanResolve(p.ParameterType)));
            if (constructor == null)
                throw new InvalidOperationException($"Failed to construct {type.FullName}: no public constructor has only registered parameter types");
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }

        void Register(Type type, Func<object> factory)
        {
            lock (_factories)
                _factories[type] = factory;
        }

        bool TryGetFactory(Type type, out Func<object> factory)
        {
            lock (_factories)
                return _factories.TryGetValue(type, out factory);
        }
    }
}
