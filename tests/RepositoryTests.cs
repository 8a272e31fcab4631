/*
 * Runs the same repository checks against four aggregate types: EntityA, LinkedEntity,
 * SimpleEntity and DomainEntity. Each fact calls a generic helper once per type, passing Db.Link
 * as the initializer for LinkedEntity and a Change delegate that alters a record. The helpers
 * cover creating records and the URIs they get, finding records (including null and unknown URIs),
 * updating with the expected notices, deleting, and change tracking through IChangeTracking and
 * ICloneable. Most helpers clear Db.Notices before the step whose notices they then check with
 * Db.Noticed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Domain;
using Newtonsoft.Json;
using NGS.DomainPatterns;
using NGS.Extensibility;
using Xunit;
using Operation = NGS.DomainPatterns.NotifyInfo.OperationEnum;

namespace Tests
{
	/// <summary>Create, find, update, delete and change tracking of the four aggregates.</summary>
	public class RepositoryTests
	{
		/// <summary>
		/// Adding 1000000 makes the ID differ from the stored value, so the record no longer equals
		/// its loaded copy. In Updated, the result may then come back under a new URI.
		/// </summary>
		static void ChangeA(EntityA item) { item.ID += 1000000; }
		/// <summary>
		/// Each call creates one spare DomainEntity up front, and the returned action retargets any
		/// item to that same spare.
		/// </summary>
		static Action<LinkedEntity> ChangeB()
		{
			var spare = Db.Create<DomainEntity>(1)[0];
			return item => item.Target = spare;
		}
		static void ChangeC(SimpleEntity item) { item.ID += 1000000; }
		static void ChangeD(DomainEntity item) { item.ID += 1000000; }

		[Fact]
		public void CreateTakesIdsFromTheSequenceAndReturnsTheUrisInOrder()
		{
			Created<EntityA>(null);
			Created<LinkedEntity>(Db.Link);
			Created<SimpleEntity>(null);
			Created<DomainEntity>(null);
		}

		/// <summary>
		/// URIs must parse as integers. If the two created items get "41" and "42", the next two
		/// persisted items must get "43" and "44".
		/// </summary>
		static void Created<T>(Action<T[]> initialize) where T : class, IIdentifiable, new()
		{
			var items = Db.Create<T>(2, initialize);
			var first = int.Parse(items[0].URI);
			Assert.Equal((first + 1).ToString(), items[1].URI);
			var fresh = new[] { new T(), new T() };
			if (initialize != null)
				initialize(fresh);
			// Persist receives the inserts, with null for updates and deletes, and must also write
			// the URIs back onto the fresh objects.
			var uris = Db.Run(c => c.Resolve<IPersistableRepository<T>>().Persist(fresh, null, null));
			Assert.Equal(new[] { (first + 2).ToString(), (first + 3).ToString() }, uris);
			Assert.Equal(uris, Db.Uris(fresh));
			Assert.Equal(uris, Db.Uris(Db.Find<T>(uris)));
			Assert.Throws<ArgumentException>(() => Db.Create<T>(-1));
		}

		[Fact]
		public void FindReadsTheRowsBackAndGivesNothingForNullAndUnknownUris()
		{
			Found<EntityA>(null);
			Found<LinkedEntity>(Db.Link);
			Found<SimpleEntity>(null);
			Found<DomainEntity>(null);
		}

		static void Found<T>(Action<T[]> initialize) where T : class, IIdentifiable
		{
			var items = Db.Create<T>(2, initialize);
			var uris = Db.Uris(items);
			Db.Run(c =>
			{
				// JSON text is compared because the found instances are new objects, so reference
				// equality would fail.
				Assert.Equal(items.Select(Db.Json), c.Resolve<IRepository<T>>().Find(uris).Select(Db.Json));
				Assert.Equal(Db.Json(items[1]), Db.Json(c.Resolve<Func<string, T>>()(uris[1])));
				Assert.Equal(uris, Db.Uris(c.Resolve<Func<IEnumerable<string>, T[]>>()(uris)));
				// "999999" is assumed never to be assigned during the run, and null entries are
				// skipped instead of throwing.
				Assert.Empty(c.Resolve<IRepository<T>>().Find(new[] { null, "999999" }));
				Assert.Empty(c.Resolve<IRepository<T>>().Find(null));
				Assert.Null(c.Resolve<Func<string, T>>()("999999"));
				return 0;
			});
		}

		[Fact]
		public void UpdateWritesChangedRecordsDropsUnchangedOnesAndNamesAMissingUri()
		{
			Updated<EntityA>("my.A", null, ChangeA);
			Updated<LinkedEntity>("my.B", Db.Link, ChangeB());
			Updated<SimpleEntity>("my.C", null, ChangeC);
			Updated<DomainEntity>("my.D", null, ChangeD);
		}

		static void Updated<T>(string name, Action<T[]> initialize, Action<T> change) where T : class, IIdentifiable
		{
			var uris = Db.Uris(Db.Create<T>(3, initialize));
			Db.Notices.Clear();
			// Only all[0] is changed, so the second, unchanged record must produce no notice.
			var updated = Db.Run(c => c.Resolve<IAggregateRootRepository<T>>().Update(uris.Take(2).ToArray(), all => change(all[0])));
			// When the change altered the URI, an Update under the old URI and a Renamed under the
			// new one are both expected.
			if (updated[0].URI == uris[0])
				Db.Noticed((name, Operation.Update, new[] { uris[0] }));
			else
				Db.Noticed((name, Operation.Update, new[] { uris[0] }), (name, Operation.Renamed, new[] { updated[0].URI }));
			Assert.Equal(Db.Json(updated[0]), Db.Json(Db.Find<T>(updated[0].URI).Single()));

			var detached = Db.Find<T>(uris[2]).Single();
			change(detached);
			// A pair with a null old value updates from the new value alone.
			Db.Run(c => c.Resolve<IPersistableRepository<T>>().Persist(null, new[] { new KeyValuePair<T, T>(null, detached) }, null));
			Assert.Equal(Db.Json(detached), Db.Json(Db.Find<T>(detached.URI).Single()));
			Db.Notices.Clear();
			// An old value equal to the new one must write nothing, so Db.Noticed is given no
			// expected notices.
			Db.Run(c => c.Resolve<IPersistableRepository<T>>().Persist(null, new[] { new KeyValuePair<T, T>(detached, detached) }, null));
			Db.Noticed();

			// The record is built from JSON so it carries a URI that was never stored, and
			// persisting it must fail with "Missing: 999999".
			var missing = JsonConvert.DeserializeObject<T>("{\"URI\":\"999999\"}");
			var error = Assert.Throws<ArgumentException>(() => Db.Run(c =>
				c.Resolve<IPersistableRepository<T>>().Persist(null, new[] { new KeyValuePair<T, T>(null, missing) }, null)));
			Assert.Contains("Missing: 999999", error.Message);
			error = Assert.Throws<ArgumentException>(() => Db.Run(c => c.Resolve<IAggregateRootRepository<T>>().Update(new[] { "999999" }, null)));
			Assert.Contains("999999", error.Message);
		}

		[Fact]
		public void DeleteRemovesTheRowsAndRefusesAMissingUri()
		{
			Deleted<EntityA>("my.A", null);
			Deleted<LinkedEntity>("my.B", Db.Link);
			Deleted<SimpleEntity>("my.C", null);
			Deleted<DomainEntity>("my.D", null);
		}

		static void Deleted<T>(string name, Action<T[]> initialize) where T : class, IIdentifiable
		{
			var items = Db.Create<T>(3, initialize);
			var uris = Db.Uris(items);
			Db.Notices.Clear();
			// Deleting by URI and persisting a delete are two paths, and each must raise its own
			// Delete notice.
			Db.Run(c => { c.Resolve<IAggregateRootRepository<T>>().Delete(new[] { uris[0] }); return 0; });
			Db.Run(c => c.Resolve<IPersistableRepository<T>>().Persist(null, null, new[] { items[1] }));
			Db.Noticed((name, Operation.Delete, new[] { uris[0] }), (name, Operation.Delete, new[] { uris[1] }));
			Assert.Equal(new[] { uris[2] }, Db.Uris(Db.Find<T>(uris)));
			// uris[0] is already gone, so deleting it a second time must throw with that URI in
			// the message.
			var error = Assert.Throws<ArgumentException>(() => Db.Run(c => { c.Resolve<IAggregateRootRepository<T>>().Delete(new[] { uris[0] }); return 0; }));
			Assert.Contains(uris[0], error.Message);
		}

		[Fact]
		public void ALoadedRecordRemembersItsOriginalValueAndAChangedCloneDiffers()
		{
			Tracked<EntityA>(null, ChangeA);
			Tracked<LinkedEntity>(Db.Link, ChangeB());
			Tracked<SimpleEntity>(null, ChangeC);
			Tracked<DomainEntity>(null, ChangeD);
		}

		static void Tracked<T>(Action<T[]> initialize, Action<T> change) where T : class, IIdentifiable
		{
			var loaded = Db.Find<T>(Db.Create<T>(1, initialize)[0].URI).Single();
			// The original value must be a separate instance that is still equal to the loaded
			// record.
			var original = ((IChangeTracking<T>)loaded).GetOriginalValue();
			Assert.NotSame(loaded, original);
			Assert.True(Equal(loaded, original));
			var clone = (T)((ICloneable)loaded).Clone();
			Assert.True(Equal(loaded, clone));
			change(clone);
			Assert.False(Equal(loaded, clone));
			// Only the URI is rewritten in the JSON, so the inequality can come only from the URI.
			var renamed = JsonConvert.DeserializeObject<T>(Db.Json(loaded).Replace("\"URI\":\"" + loaded.URI + "\"", "\"URI\":\"renamed\""));
			Assert.False(((IEntity)loaded).Equals((IEntity)renamed));
		}

		static bool Equal<T>(T item, T other)
		{
			// Reflection selects the Equals(T) overload instead of object.Equals. If T declares no
			// such overload, GetMethod returns null and Invoke throws.
			return (bool)typeof(T).GetMethod("Equals", new[] { typeof(T) }).Invoke(item, new object[] { other });
		}
	}
}
