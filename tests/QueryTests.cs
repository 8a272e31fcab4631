/*
 * Creates three items per type and checks the queryable repository. A specification on T or on the
 * IIdentifiable base filters to the matching URIs in creation order. Search with limit 2 and
 * offset 1 must equal skipping one item and then taking two from the unfiltered search, and a LINQ
 * query with Take(1) must return the first match. A null predicate, or a specification over a type
 * T does not implement, must throw ArgumentException.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Domain;
using NGS.DomainPatterns;
using NGS.Extensibility;
using Xunit;

namespace Tests
{
	public class QueryTests
	{
		class Specification<T> : ISpecification<T>
		{
			public Specification(Expression<Func<T, bool>> isSatisfied)
			{
				IsSatisfied = isSatisfied;
			}

			public Expression<Func<T, bool>> IsSatisfied { get; private set; }
		}

		[Fact]
		public void SpecificationsFilterAndAPageSkipsTheOffsetThenTakesTheLimit()
		{
			Queried<EntityA>(null);
			Queried<LinkedEntity>(Db.Link);
			Queried<SimpleEntity>(null);
			Queried<DomainEntity>(null);
		}

		static void Queried<T>(Action<T[]> initialize) where T : class, IIdentifiable
		{
			var uris = Db.Uris(Db.Create<T>(3, initialize));
			Db.Run(c =>
			{
				var repository = c.Resolve<IQueryableRepository<T>>();
				Assert.Equal(uris, Db.Uris(repository.Search(new Specification<T>(it => it.URI == uris[0] || it.URI == uris[1] || it.URI == uris[2]), null, null)));
				Assert.Equal(uris.Skip(1), Db.Uris(repository.Search(new Specification<IIdentifiable>(it => it.URI == uris[1] || it.URI == uris[2]), null, null)));

				var all = Db.Uris(repository.Search<T>(null, null, null));
				// The arguments are specification, limit, offset. With all = [u0, u1, u2, ...],
				// limit 2 and offset 1 give [u1, u2].
				Assert.Equal(all.Skip(1).Take(2), Db.Uris(repository.Search<T>(null, 2, 1)));
				Assert.Equal(uris.Take(1), Db.Uris(c.Resolve<IQueryable<T>>().Where(it => it.URI == uris[0] || it.URI == uris[1]).Take(1)));

				Assert.Throws<ArgumentException>(() => repository.Search(new Specification<T>(null), null, null));
				// string is neither T nor a type that T implements, so Query must refuse the
				// specification.
				Assert.Throws<ArgumentException>(() => repository.Query(new Specification<string>(it => true)));
				return 0;
			});
		}
	}
}
