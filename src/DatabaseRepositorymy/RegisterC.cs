/*
 * Registers CRepository with the object factory as the storage for Domain.SimpleEntity. It maps
 * that entity type to the "my"."C_entity" table for query generation. It registers CRepository as
 * the queryable, repository, persistable and aggregate-root repository in Context scope. It also
 * registers factory functions that resolve an unfiltered IQueryable of SimpleEntity and the
 * repository's Get and Find delegates.
 */
using System;
using System.Linq;
using Npgsql;
using NGS;
using NGS.Common;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Remotion.Linq;
using NGS.Utility;
using NGS.DatabasePersistence;
using NGS.DatabasePersistence.Postgres;
using NGS.DatabasePersistence.Postgres.QueryGeneration;
using NGS.DatabasePersistence.Postgres.Converters;
using NGS.DomainPatterns;


namespace DatabaseRepositorymy
{
internal static class RegisterC
{
		public static void Register(NGS.Extensibility.IObjectFactory factory)
		{
			// Tells QueryExecutor which table LINQ queries over SimpleEntity read from.
			NGS.DatabasePersistence.Postgres.QueryGeneration.QueryExecutor.RegisterSource(typeof(Domain.SimpleEntity), "\"my\".\"C_entity\"");
			//Add IQueryableRepository<SimpleEntity>
			NGS.Extensibility.ObjectFactoryHelper.RegisterType(factory, typeof(CRepository));
			NGS.Extensibility.ObjectFactoryHelper.RegisterType(factory, typeof(CRepository), typeof(IQueryableRepository<Domain.SimpleEntity>), NGS.Extensibility.InstanceScope.Context);


			//Add Function to Get IRepository.IQueryable
			NGS.Extensibility.ObjectFactoryHelper.RegisterFunc<System.Linq.IQueryable<Domain.SimpleEntity>>(factory, (f) =>
				NGS.Extensibility.ObjectFactoryHelper.Resolve<IQueryableRepository<Domain.SimpleEntity>>(f).Query<Domain.SimpleEntity>(null)
			);



			//Add IRepository<SimpleEntity>
			NGS.Extensibility.ObjectFactoryHelper.RegisterType(factory, typeof(CRepository), typeof(IRepository<Domain.SimpleEntity>), NGS.Extensibility.InstanceScope.Context);

				//Add Function to Get IRepository.Get
				NGS.Extensibility.ObjectFactoryHelper.RegisterFunc<Func<String, Domain.SimpleEntity>>(factory, (f) =>
					NGS.Extensibility.ObjectFactoryHelper.Resolve<IRepository<Domain.SimpleEntity>>(f).Get
				);


			//Add Function to Get IRepository.Find
			NGS.Extensibility.ObjectFactoryHelper.RegisterFunc<Func<IEnumerable<String>, Domain.SimpleEntity[]>>(factory, (f) =>
				NGS.Extensibility.ObjectFactoryHelper.Resolve<IRepository<Domain.SimpleEntity>>(f).Find
			);
			


			NGS.Extensibility.ObjectFactoryHelper.RegisterType(factory, typeof(CRepository), typeof(IPersistableRepository<Domain.SimpleEntity>), NGS.Extensibility.InstanceScope.Context);
				//Register IPersistableRepository
				NGS.Extensibility.ObjectFactoryHelper.RegisterType(factory, typeof(CRepository), typeof(IPersistableRepository<Domain.SimpleEntity>), NGS.Extensibility.InstanceScope.Context);
				//Register IAggregateRootRepository
				NGS.Extensibility.ObjectFactoryHelper.RegisterType(factory, typeof(CRepository), typeof(IAggregateRootRepository<Domain.SimpleEntity>), NGS.Extensibility.InstanceScope.Context);

		}
}
}
