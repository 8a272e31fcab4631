// The host's part: the program that loads SystemBoot.Configuration is not to be had, so this
// console program boots it and runs one command per start, each in its own context.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using NGS.Common;
using NGS.DatabasePersistence;
using NGS.DatabasePersistence.Postgres;
using NGS.DomainPatterns;
using NGS.Extensibility;

namespace Example
{
	public static class Host
	{
		const string Usage = "Usage: ./start.sh create|find|search|update|delete my.A|my.B|my.C|my.D ARGS...";

		static readonly Dictionary<string, Action<ObjectFactory, string, string[]>> Types = new Dictionary<string, Action<ObjectFactory, string, string[]>>
		{
			{ "my.A", Run<Domain.EntityA> },
			{ "my.B", Run<Domain.LinkedEntity> },
			{ "my.C", Run<Domain.SimpleEntity> },
			{ "my.D", Run<Domain.DomainEntity> },
		};

		public static int Main(string[] args)
		{
			try
			{
				if (args.Length < 2 || !Types.ContainsKey(args[1]))
					throw new ArgumentException(Usage);
				var root = Boot();
				((EagerNotification)root.Resolve<IEagerNotification>()).Notified += it =>
					Console.WriteLine("notice {0} {1}: {2}", it.Name, it.Operation, string.Join(", ", it.URI));
				InContext(root, context => { Types[args[1]](context, args[0], args.Skip(2).ToArray()); return 0; });
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.GetBaseException().Message);
				return 1;
			}
		}

		/// <summary>The root factory with the database, the converters and the notifier, booted.</summary>
		public static ObjectFactory Boot()
		{
			var root = new ObjectFactory();
			root.RegisterInstance<IDatabaseQueryManager>(new PostgresQueryManager(
				Environment.GetEnvironmentVariable("PROGRAM_DB") ?? "Host=/var/run/postgresql;Database=program"));
			root.RegisterInstance<IPostgresConverterRepository>(new PostgresConverterRepository());
			root.RegisterInstance<IEagerNotification>(new EagerNotification());
			new SystemBoot.Configuration().Initialize(root);
			return root;
		}

		/// <summary>
		/// Runs the work in a context with its own query, which is committed when the work succeeds
		/// and rolled back when it fails; the context is disposed after that.
		/// </summary>
		public static T InContext<T>(ObjectFactory root, Func<ObjectFactory, T> work)
		{
			var manager = root.Resolve<IDatabaseQueryManager>();
			var query = manager.CreateQuery();
			using (var context = root.CreateInnerFactory())
			{
				context.RegisterInstance(query);
				T result;
				try
				{
					result = work(context);
				}
				catch
				{
					manager.EndQuery(query, false);
					throw;
				}
				manager.EndQuery(query, true);
				return result;
			}
		}

		/// <summary>A payload read with the context in its StreamingContext.</summary>
		public static T Read<T>(ObjectFactory context, string json)
		{
			return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings { Context = new StreamingContext(StreamingContextStates.All, context) });
		}

		static void Run<T>(ObjectFactory context, string command, string[] args) where T : class
		{
			switch (command)
			{
				case "create":
					foreach (var uri in context.Resolve<IPersistableRepository<T>>().Persist(args.Select(it => Read<T>(context, it)).ToList(), null, null))
						Console.WriteLine(uri);
					break;
				case "find":
					Print(context.Resolve<IRepository<T>>().Find(args));
					break;
				case "search":
					Print(context.Resolve<IQueryableRepository<T>>().Search<T>(null,
						args.Length > 0 ? int.Parse(args[0]) : (int?)null, args.Length > 1 ? int.Parse(args[1]) : (int?)null));
					break;
				case "update":
					context.Resolve<IPersistableRepository<T>>().Persist(null, args.Select(it => new KeyValuePair<T, T>(null, Read<T>(context, it))).ToList(), null);
					break;
				case "delete":
					context.Resolve<IAggregateRootRepository<T>>().Delete(args);
					break;
				default:
					throw new ArgumentException(Usage);
			}
		}

		static void Print<T>(IEnumerable<T> items)
		{
			foreach (var item in items)
				Console.WriteLine(JsonConvert.SerializeObject(item));
		}
	}
}
