// Stand-in for the runtime that the NGS.* namespaces name: the object factory (a small
// dependency-injection container with contexts) and the start-up aspect contract.
using System;
using System.Collections.Generic;
using System.Linq;
using NGS.DomainPatterns;
using NGS.DomainPatterns.Exceptions;

namespace NGS.Extensibility
{
	public enum InstanceScope
	{
		/// <summary>A new instance on every resolve.</summary>
		Transient,
		/// <summary>One instance in the factory that holds the registration.</summary>
		Singleton,
		/// <summary>One instance in each context that resolves it.</summary>
		Context
	}

	public interface IObjectFactory : IServiceLocator
	{
		void Register(Type service, Func<IObjectFactory, object> create, InstanceScope scope);
	}

	public interface ISystemAspect
	{
		void Initialize(IObjectFactory factory);
	}

	public static class ObjectFactoryHelper
	{
		public static void RegisterType(this IObjectFactory factory, Type type)
		{
			RegisterType(factory, type, type, InstanceScope.Transient);
		}

		/// <summary>Constructor injection through the public constructor with most parameters.</summary>
		public static void RegisterType(this IObjectFactory factory, Type implementation, Type service, InstanceScope scope)
		{
			var constructor = implementation.GetConstructors().OrderByDescending(it => it.GetParameters().Length).First();
			factory.Register(service, f => constructor.Invoke(constructor.GetParameters().Select(p => f.Resolve(p.ParameterType)).ToArray()), scope);
		}

		public static void RegisterFunc<T>(this IObjectFactory factory, Func<IObjectFactory, T> create)
		{
			factory.Register(typeof(T), f => create(f), InstanceScope.Transient);
		}

		public static T Resolve<T>(this IObjectFactory factory)
		{
			return (T)factory.Resolve(typeof(T));
		}
	}

	/// <summary>
	/// The container the host creates. A context made by CreateInnerFactory sees its parent's
	/// registrations and keeps its own; disposing it disposes what it made.
	/// </summary>
	public class ObjectFactory : IObjectFactory, IDisposable
	{
		class Registration
		{
			public Func<IObjectFactory, object> Create;
			public InstanceScope Scope;
		}

		readonly ObjectFactory Parent;
		readonly Dictionary<Type, Registration> Registrations = new Dictionary<Type, Registration>();
		readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();
		readonly Dictionary<Type, object> ContextInstances = new Dictionary<Type, object>();
		readonly List<IDisposable> Made = new List<IDisposable>();

		public ObjectFactory() { }

		ObjectFactory(ObjectFactory parent)
		{
			Parent = parent;
		}

		public ObjectFactory CreateInnerFactory()
		{
			return new ObjectFactory(this);
		}

		public void Register(Type service, Func<IObjectFactory, object> create, InstanceScope scope)
		{
			Registrations[service] = new Registration { Create = create, Scope = scope };
		}

		public void RegisterInstance<T>(T instance)
		{
			Instances[typeof(T)] = instance;
		}

		public object Resolve(Type type)
		{
			if (type == typeof(IServiceLocator) || type == typeof(IObjectFactory))
				return this;
			object instance;
			if (ContextInstances.TryGetValue(type, out instance))
				return instance;
			for (var factory = this; factory != null; factory = factory.Parent)
			{
				if (factory.Instances.TryGetValue(type, out instance))
					return instance;
				Registration registration;
				if (!factory.Registrations.TryGetValue(type, out registration))
					continue;
				if (registration.Scope == InstanceScope.Singleton)
					return factory.Instances[type] = factory.Keep(registration.Create(factory));
				instance = Keep(registration.Create(this));
				if (registration.Scope == InstanceScope.Context)
					ContextInstances[type] = instance;
				return instance;
			}
			throw new UnresolvedServiceException(type);
		}

		object Keep(object instance)
		{
			var disposable = instance as IDisposable;
			if (disposable != null)
				Made.Add(disposable);
			return instance;
		}

		public void Dispose()
		{
			for (var i = Made.Count - 1; i >= 0; i--)
				Made[i].Dispose();
			Made.Clear();
		}
	}
}
