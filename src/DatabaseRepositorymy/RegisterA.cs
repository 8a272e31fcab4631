using System;
using System.Collections.Generic;
using NGS.DomainPatterns;


namespace DatabaseRepositorymy
{
/// <summary>
/// Registers ARepository in the factory under its repository interfaces with per-context scope,
/// plus helper functions.
/// </summary>
internal static class RegisterA
{
		public static void Register(NGS.Extensibility.IObjectFactory factory)
		{
			NGS.DatabasePersistence.Postgres.QueryGeneration.QueryExecutor.RegisterSource(typeof(Domain.EntityA), "\"my\".\"A_entity\"");

			//Add IQueryableRepository<EntityA>
			NGS.Extensibility.ObjectFactoryHelper.RegisterType(factory, typeof(ARepository));
			NGS.Extensibility.ObjectFactoryHelper.RegisterType(factory, typeof(ARepository), typeof(IQueryableRepository<Domain.EntityA>), NGS.Extensibility.InstanceScope.Context);

			//Add Function to Get IRepository.IQueryable
			NGS.Extensibility.ObjectFactoryHelper.RegisterFunc<System.Linq.IQueryable<Domain.EntityA>>(factory, (f) =>
				NGS.Extensibility.ObjectFactoryHelper.Resolve<IQueryableRepository<Domain.EntityA>>(f).Query<Domain.EntityA>(null)
			);

			//Add IRepository<EntityA>
			NGS.Extensibility.ObjectFactoryHelper.RegisterType(factory, typeof(ARepository), typeof(IRepository<Domain.EntityA>), NGS.Extensibility.InstanceScope.Context);

				//Add Function to Get IRepository.Get
				NGS.Extensibility.ObjectFactoryHelper.RegisterFunc<Func<String, Domain.EntityA>>(factory, (f) =>
					NGS.Extensibility.ObjectFactoryHelper.Resolve<IRepository<Domain.EntityA>>(f).Get
				);

			//Add Function to Get IRepository.Find
			NGS.Extensibility.ObjectFactoryHelper.RegisterFunc<Func<IEnumerable<String>, Domain.EntityA[]>>(factory, (f) =>
				NGS.Extensibility.ObjectFactoryHelper.Resolve<IRepository<Domain.EntityA>>(f).Find
			);

				//Register IPersistableRepository
				NGS.Extensibility.ObjectFactoryHelper.RegisterType(factory, typeof(ARepository), typeof(IPersistableRepository<Domain.EntityA>), NGS.Extensibility.InstanceScope.Context);
				//Register IAggregateRootRepository
				NGS.Extensibility.ObjectFactoryHelper.RegisterType(factory, typeof(ARepository), typeof(IAggregateRootRepository<Domain.EntityA>), NGS.Extensibility.InstanceScope.Context);
		}
}
}
