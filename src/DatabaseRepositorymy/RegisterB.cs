/*
 * Makes the repository for LinkedEntity available from an object factory. The entity is tied to
 * the "my"."B_entity" source for generated queries, and factory functions for querying and lookup
 * by URI are added.
 */
using System;
using System.Linq;

using NGS.Extensibility;
using NGS.DomainPatterns;

namespace DatabaseRepositorymy
{
	static class RegisterB
	{
		public static void Register(IObjectFactory factory)
		{
			// Registers the BRepository type for Domain.LinkedEntity under each repository
			// interface, with one instance per context.
			NGS.DatabasePersistence.Postgres.QueryGeneration.QueryExecutor.RegisterSource(typeof(Domain.LinkedEntity), "\"my\".\"B_entity\"");
			// This registration for the class itself gives no scope, unlike the interface
			// registrations below.
			factory.RegisterType(typeof(BRepository));

			factory.RegisterType(typeof(BRepository), typeof(NGS.DomainPatterns.IQueryableRepository<Domain.LinkedEntity>), InstanceScope.Context);
			// The IQueryable is built with a null specification, so it covers every row of the
			// source.
			factory.RegisterFunc<IQueryable<Domain.LinkedEntity>>     ( f => f.Resolve<NGS.DomainPatterns.IQueryableRepository<Domain.LinkedEntity>>().Query<Domain.LinkedEntity>(null) );

			factory.RegisterType(typeof(BRepository), typeof(NGS.DomainPatterns.IRepository<Domain.LinkedEntity>), InstanceScope.Context);
			// A single-URI lookup goes through Find with a one-element array and yields null when
			// no row matches.
			factory.RegisterFunc<Func<string, Domain.LinkedEntity>>              (f => uri => f.Resolve<NGS.DomainPatterns.IRepository<Domain.LinkedEntity>>().Find(new[] { uri }).FirstOrDefault() );
			// The Func handed out is bound to the repository instance resolved from that factory.
			factory.RegisterFunc<Func<System.Collections.Generic.IEnumerable<string>, Domain.LinkedEntity[]>>    ( f => f.Resolve<NGS.DomainPatterns.IRepository<Domain.LinkedEntity>>().Find );

			factory.RegisterType(typeof(BRepository), typeof(NGS.DomainPatterns.IPersistableRepository<Domain.LinkedEntity>), InstanceScope.Context);

			factory.RegisterType(typeof(BRepository), typeof(NGS.DomainPatterns.IAggregateRootRepository<Domain.LinkedEntity>), InstanceScope.Context);
		}
	}
}
