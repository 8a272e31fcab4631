/*
 * Registers DRepository with the object factory as the context-scoped implementation of the
 * Domain.DomainEntity repository interfaces. It also adds factory functions that resolve the
 * repository for an unfiltered IQueryable, a one-URI lookup and a many-URI lookup, and binds
 * WeakCache as the context-scoped data cache.
 */
using System;
using System.Linq;

using NGS.Extensibility;
using NGS.DomainPatterns;

namespace DatabaseRepositorymy
{
	static class RegisterD
	{
		public static void Register(IObjectFactory factory)
		{
			// Maps DomainEntity to the "my"."D_entity" source that QueryExecutor uses when it
			// turns LINQ into SQL.
			NGS.DatabasePersistence.Postgres.QueryGeneration.QueryExecutor.RegisterSource(typeof(Domain.DomainEntity), "\"my\".\"D_entity\"");
			factory.RegisterType(typeof(DRepository));

			factory.RegisterType(typeof(DRepository), typeof(NGS.DomainPatterns.IQueryableRepository<Domain.DomainEntity>), InstanceScope.Context);
			factory.RegisterFunc<IQueryable<Domain.DomainEntity>>     ( f => f.Resolve<NGS.DomainPatterns.IQueryableRepository<Domain.DomainEntity>>().Query<Domain.DomainEntity>(null) );

			factory.RegisterType(typeof(DRepository), typeof(NGS.DomainPatterns.IRepository<Domain.DomainEntity>), InstanceScope.Context);
			// Returns null for an unknown URI because of FirstOrDefault.
			factory.RegisterFunc<Func<string, Domain.DomainEntity>>              (f => uri => f.Resolve<NGS.DomainPatterns.IRepository<Domain.DomainEntity>>().Find(new[] { uri }).FirstOrDefault() );
			factory.RegisterFunc<Func<System.Collections.Generic.IEnumerable<string>, Domain.DomainEntity[]>>    ( f => f.Resolve<NGS.DomainPatterns.IRepository<Domain.DomainEntity>>().Find );
			
			factory.RegisterType(typeof(DRepository), typeof(NGS.DomainPatterns.IPersistableRepository<Domain.DomainEntity>), InstanceScope.Context);

			factory.RegisterType(typeof(DRepository), typeof(NGS.DomainPatterns.IPersistableRepository<Domain.DomainEntity>), InstanceScope.Context);

			factory.RegisterType(typeof(DRepository), typeof(NGS.DomainPatterns.IAggregateRootRepository<Domain.DomainEntity>), InstanceScope.Context);	
			factory.RegisterType(typeof(WeakCache<Domain.DomainEntity>), typeof(IDataCache<Domain.DomainEntity>), InstanceScope.Context);
		}
	}
}
