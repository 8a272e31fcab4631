/*
 * For each domain type, persists two new items inside a context. While the context is open no
 * notice may arrive; once Db.Run returns, exactly one Create notice under the type's name, listing
 * the persisted URIs, must have arrived.
 */
using System;
using Domain;
using NGS.DomainPatterns;
using NGS.Extensibility;
using Xunit;
using Operation = NGS.DomainPatterns.NotifyInfo.OperationEnum;

namespace Tests
{
	public class NotificationTests
	{
		[Fact]
		public void NoticesWaitForTheTransactionAndGoOutWhenTheContextIsDisposed()
		{
			Waits<EntityA>("my.A", null);
			Waits<LinkedEntity>("my.B", Db.Link);
			Waits<SimpleEntity>("my.C", null);
			Waits<DomainEntity>("my.D", null);
		}

		static void Waits<T>(string name, Action<T[]> initialize) where T : class, new()
		{
			var items = new[] { new T(), new T() };
			if (initialize != null)
				initialize(items);
			// Clears notices left by earlier work, including the DomainEntity records that Db.Link
			// creates for my.B.
			Db.Notices.Clear();
			var uris = Db.Run(c =>
			{
				var created = c.Resolve<IPersistableRepository<T>>().Persist(items, null, null);
				Assert.Empty(Db.Notices);
				return created;
			});
			Db.Noticed((name, Operation.Create, uris));
		}
	}
}
