// Stand-in for the runtime that the NGS.* namespaces name: entity and repository contracts,
// change notices and the weak data cache, with only the members that src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace NGS.DomainPatterns
{
	public interface IServiceLocator
	{
		object Resolve(Type type);
	}

	public static class ServiceLocatorHelper
	{
		public static T Resolve<T>(this IServiceLocator locator)
		{
			return (T)locator.Resolve(typeof(T));
		}
	}

	public interface IIdentifiable
	{
		string URI { get; }
	}

	public interface IEntity : IIdentifiable, IEquatable<IEntity> { }

	public interface IAggregateRoot : IEntity { }

	public interface ICacheable
	{
		Dictionary<Type, IEnumerable<string>> GetRelationships();
	}

	public interface IDataSource { }

	public interface IChangeTracking<T>
	{
		T GetOriginalValue();
	}

	public interface ISpecification<T>
	{
		Expression<Func<T, bool>> IsSatisfied { get; }
	}

	/// <summary>
	/// Temporary IDs of new entities: per type, negative and falling, so none equals a stored ID.
	/// </summary>
	public static class NumberCounter<T>
	{
		static int Last;

		public static int GetNextTempInt()
		{
			return Interlocked.Decrement(ref Last);
		}
	}

	public interface IRepository<T>
	{
		T[] Find(IEnumerable<string> uris);
	}

	public interface IQueryableRepository<T>
	{
		IQueryable<T> Query<TCondition>(ISpecification<TCondition> specification);
		T[] Search<TCondition>(ISpecification<TCondition> specification, int? limit, int? offset);
	}

	public interface IPersistableRepository<T>
	{
		string[] Persist(IEnumerable<T> insert, IEnumerable<KeyValuePair<T, T>> update, IEnumerable<T> delete);
	}

	public interface IAggregateRootRepository<T>
	{
		T[] Create(int count, Action<T[]> initialize);
		T[] Update(string[] uris, Action<T[]> change);
		void Delete(string[] uris);
	}

	public static class RepositoryHelper
	{
		/// <summary>The one record with this URI, or null.</summary>
		public static T Find<T>(this IRepository<T> repository, string uri)
		{
			return repository.Find(new[] { uri }).FirstOrDefault();
		}

		public static T Get<T>(this IRepository<T> repository, string uri)
		{
			return Find(repository, uri);
		}
	}

	public interface IDataCache<T> : IRepository<T> { }

	/// <summary>
	/// Serves live instances by URI and loads the rest through the repository, holding them by
	/// weak reference.
	/// </summary>
	public class WeakCache<T> : IDataCache<T> where T : class, IIdentifiable
	{
		readonly IRepository<T> Repository;
		readonly Dictionary<string, WeakReference<T>> Items = new Dictionary<string, WeakReference<T>>();

		public WeakCache(IRepository<T> repository)
		{
			Repository = repository;
		}

		public T[] Find(IEnumerable<string> uris)
		{
			var wanted = uris.Where(it => it != null).Distinct().ToList();
			var found = new Dictionary<string, T>();
			foreach (var uri in wanted)
			{
				WeakReference<T> reference;
				T item;
				if (Items.TryGetValue(uri, out reference) && reference.TryGetTarget(out item))
					found[uri] = item;
			}
			var missing = wanted.Where(it => !found.ContainsKey(it)).ToList();
			if (missing.Count > 0)
			{
				foreach (var item in Repository.Find(missing))
				{
					Items[item.URI] = new WeakReference<T>(item);
					found[item.URI] = item;
				}
			}
			return wanted.Where(found.ContainsKey).Select(it => found[it]).ToArray();
		}

		public void Invalidate(IEnumerable<string> uris)
		{
			foreach (var uri in uris)
				Items.Remove(uri);
		}
	}

	public class NotifyInfo
	{
		/// <summary>Four operations, each under every name that the repositories use.</summary>
		public enum OperationEnum
		{
			Insert, Create = Insert, Created = Insert,
			Update, Edit = Update, Updated = Update,
			UriChange, ChangeURI = UriChange, Renamed = UriChange,
			Delete, Deleted = Delete
		}

		public readonly string Name;
		public readonly OperationEnum Operation;
		public readonly string[] URI;

		public NotifyInfo(string name, OperationEnum operation, string[] uris)
		{
			Name = name;
			Operation = operation;
			URI = uris;
		}
	}

	public interface IEagerNotification
	{
		void Notify(NotifyInfo info);
	}
}

namespace NGS.DomainPatterns.Exceptions
{
	/// <summary>Thrown by the container for a service it cannot resolve.</summary>
	public class UnresolvedServiceException : Exception
	{
		public UnresolvedServiceException(Type service)
			: base("Can't resolve " + service.FullName + ": it is not registered") { }
	}
}
