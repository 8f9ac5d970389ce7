// Stand-in for the host framework's composition layer (service registry, modules, event broker).
// It is not the real host: it holds just what the commands library and the example host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Intel.Composite.Interface
{
    /// <summary>
    /// How many objects a registration hands out.
    /// </summary>
    public enum EMultiplicity
    {
        SingleInstance,
    }

    /// <summary>
    /// A plug-in module that the host loads and initializes.
    /// </summary>
    public interface IModule
    {
        /// <summary>
        /// Registers the module's services.
        /// </summary>
        void Initialize();
    }

    /// <summary>
    /// Thrown when the registry cannot hand out a service.
    /// </summary>
    public class ServiceRegistryException : Exception
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public ServiceRegistryException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The host's service registry.
    /// </summary>
    public interface IServiceRegistry
    {
        /// <summary>
        /// The service registered for T; null when none is.
        /// </summary>
        T GetService<T>();

        /// <summary>
        /// The service registered for T, built with the given arguments when it is built now.
        /// </summary>
        T GetService<T>(object[] args);

        /// <summary>
        /// Registers TImpl for TService; TImpl is built by its constructor taking the registry.
        /// </summary>
        void RegisterServiceType<TService, TImpl>(EMultiplicity multiplicity) where TImpl : TService;

        /// <summary>
        /// Registers TImpl for TService under a discriminator type.
        /// </summary>
        void RegisterServiceType<TService, TImpl, TDiscriminator>(EMultiplicity multiplicity) where TImpl : TService;
    }

    /// <summary>
    /// The stand-in registry: registrations by interface (and optional discriminator), constructor
    /// injection of the registry, one shared object per implementation type (every registration
    /// is SingleInstance).
    /// </summary>
    public class ServiceRegistry : IServiceRegistry
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Tuple<Type, Type>, Type> _types = new Dictionary<Tuple<Type, Type>, Type>();
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        /// <summary>
        /// Registers an object the host already built as the service for T.
        /// </summary>
        public void RegisterInstance<T>(T instance)
        {
            lock (_lock)
            {
                _instances[instance.GetType()] = instance;
                _types[Tuple.Create(typeof(T), (Type)null)] = instance.GetType();
            }
        }

        /// <inheritdoc/>
        public void RegisterServiceType<TService, TImpl>(EMultiplicity multiplicity) where TImpl : TService
        {
            _Register(typeof(TService), typeof(TImpl), null);
        }

        /// <inheritdoc/>
        public void RegisterServiceType<TService, TImpl, TDiscriminator>(EMultiplicity multiplicity) where TImpl : TService
        {
            _Register(typeof(TService), typeof(TImpl), typeof(TDiscriminator));
        }

        /// <inheritdoc/>
        public T GetService<T>()
        {
            return GetService<T>(null);
        }

        /// <inheritdoc/>
        public T GetService<T>(object[] args)
        {
            return (T)GetService(typeof(T), args);
        }

        /// <summary>
        /// The service registered for a type without discriminator; null when there is none.
        /// </summary>
        public object GetService(Type service, object[] args)
        {
            Type impl;
            object instance;
            lock (_lock)
            {
                if (!_types.TryGetValue(Tuple.Create(service, (Type)null), out impl))
                {
                    return null;
                }
                if (_instances.TryGetValue(impl, out instance))
                {
                    return instance;
                }
            }
            object created = _Create(impl, args);
            lock (_lock)
            {
                if (!_instances.TryGetValue(impl, out instance))
                {
                    _instances[impl] = instance = created;
                }
                return instance;
            }
        }

        private void _Register(Type service, Type impl, Type discriminator)
        {
            lock (_lock)
            {
                _types[Tuple.Create(service, discriminator)] = impl;
            }
        }

        private object _Create(Type impl, object[] args)
        {
            ConstructorInfo ctor = impl.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(ServiceRegistry)));
            if (ctor != null)
            {
                return ctor.Invoke(new object[] { this });
            }
            try
            {
                return Activator.CreateInstance(impl, args ?? new object[0]);
            }
            catch (MissingMethodException e)
            {
                throw new ServiceRegistryException(String.Format("Cannot build {0}: {1}", impl.Name, e.Message));
            }
        }
    }

    /// <summary>
    /// A topic that subscribers receive payloads of type T on, synchronously.
    /// </summary>
    public class CompositeEvent<T>
    {
        private readonly List<Action<T>> _subscribers = new List<Action<T>>();

        /// <summary>
        /// Hands the payload to every subscriber, in subscription order, on the caller's thread.
        /// </summary>
        public void Publish(T payload)
        {
            Action<T>[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }
            foreach (Action<T> subscriber in subscribers)
            {
                subscriber(payload);
            }
        }

        /// <summary>
        /// Adds a subscriber.
        /// </summary>
        public void Subscribe(Action<T> action)
        {
            lock (_subscribers)
            {
                _subscribers.Add(action);
            }
        }

        /// <summary>
        /// Removes a subscriber equal to the given delegate.
        /// </summary>
        public void Unsubscribe(Action<T> action)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(action);
            }
        }
    }

    /// <summary>
    /// The host's event broker: one topic object per topic type, or per topic type and instance.
    /// </summary>
    public interface IEventBroker
    {
        /// <summary>
        /// The global topic of type T.
        /// </summary>
        T GetEvent<T>();

        /// <summary>
        /// The topic of type T that belongs to one instance.
        /// </summary>
        T GetEventByDiscriminatorInstance<T, TDiscriminator>(TDiscriminator instance);
    }

    /// <summary>
    /// The stand-in event broker.
    /// </summary>
    public class EventBroker : IEventBroker
    {
        private readonly Dictionary<Tuple<Type, object>, object> _topics = new Dictionary<Tuple<Type, object>, object>();

        /// <summary>
        /// Built by the registry.
        /// </summary>
        public EventBroker(IServiceRegistry registry)
        {
        }

        /// <inheritdoc/>
        public T GetEvent<T>()
        {
            return _GetTopic<T>(typeof(EventBroker));
        }

        /// <inheritdoc/>
        public T GetEventByDiscriminatorInstance<T, TDiscriminator>(TDiscriminator instance)
        {
            return _GetTopic<T>(instance);
        }

        private T _GetTopic<T>(object key)
        {
            lock (_topics)
            {
                object topic;
                Tuple<Type, object> id = Tuple.Create(typeof(T), key);
                if (!_topics.TryGetValue(id, out topic))
                {
                    _topics[id] = topic = Activator.CreateInstance<T>();
                }
                return (T)topic;
            }
        }
    }
}
