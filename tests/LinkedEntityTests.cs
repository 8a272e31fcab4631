/*
 * Exercises LinkedEntity's six references to DomainEntity by reflection over two parallel name
 * arrays: each Targets entry names a reference property with its own Id property, and the Keys
 * entry at the same index names the matching URI property. The first test checks that a reference
 * refuses null and copies URI and ID from the entity assigned to it. It then persists the targets
 * and the item, and checks that the keys, the cached relationships and a reloaded item all give
 * the same six URIs. The second test reads items from JSON payloads through Host.Read.
 */
using System;
using System.Linq;
using System.Reflection;
using Domain;
using Example;
using NGS.DomainPatterns;
using NGS.Extensibility;
using Xunit;

namespace Tests
{
	/// <summary>my.B's six references to my.D, in code and as payloads.</summary>
	public class LinkedEntityTests
	{
		/// <summary>
		/// Targets[i] and Keys[i] must stay in the same order, since the tests index both arrays
		/// together.
		/// </summary>
		static readonly string[] Targets = { "Target", "Target1", "Target2", "Target22", "Target233", "Target3" };
		static readonly string[] Keys = { "d", "d1", "d2", "d22", "d233", "d3" };

		/// <summary>
		/// GetProperty gives null for a name that does not exist, so a renamed property shows up
		/// here as a NullReferenceException.
		/// </summary>
		static object Get(LinkedEntity item, string property)
		{
			return typeof(LinkedEntity).GetProperty(property).GetValue(item);
		}

		static string[] TargetUris(LinkedEntity item)
		{
			return Targets.Select(it => ((DomainEntity)Get(item, it)).URI).ToArray();
		}

		static string[] KeyUris(LinkedEntity item)
		{
			return Keys.Select(it => (string)Get(item, it + "URI")).ToArray();
		}

		[Fact]
		public void ReferencesKeepUriAndIdInStepAndLoadTheirTargets()
		{
			var item = new LinkedEntity();
			var fresh = Enumerable.Range(0, 6).Select(_ => new DomainEntity()).ToArray();
			for (var i = 0; i < 6; i++)
			{
				var property = typeof(LinkedEntity).GetProperty(Targets[i]);
				// SetValue wraps an exception thrown by the setter in a TargetInvocationException,
				// so the ArgumentNullException is checked as its inner exception.
				var error = Assert.Throws<TargetInvocationException>(() => property.SetValue(item, null));
				Assert.IsType<ArgumentNullException>(error.InnerException);
				property.SetValue(item, fresh[i]);
				Assert.Equal(fresh[i].URI, Get(item, Keys[i] + "URI"));
				Assert.Equal(fresh[i].ID, Get(item, Targets[i] + "Id"));
			}

			var uri = Db.Run(c =>
			{
				// The targets are persisted before the item within one context; the assertions
				// below compare against the URIs that fresh holds after Persist.
				c.Resolve<IPersistableRepository<DomainEntity>>().Persist(fresh, null, null);
				return c.Resolve<IPersistableRepository<LinkedEntity>>().Persist(new[] { item }, null, null)[0];
			});
			Assert.Equal(Db.Uris(fresh), KeyUris(item));
			Assert.Equal(Db.Uris(fresh), ((ICacheable)item).GetRelationships()[typeof(DomainEntity)]);
			Assert.Equal(Db.Uris(fresh), Db.Run(c => TargetUris(c.Resolve<IRepository<LinkedEntity>>().Find(new[] { uri }).Single())));
		}

		[Fact]
		public void PayloadsWireTheReferenceCachesAndRefuseAMissingUri()
		{
			var targets = Db.Create<DomainEntity>(6);
			// Each entry has the form "dURI":"<uri>","dID":<id>, using the target with the same
			// index.
			var fields = Keys.Select((it, i) => "\"" + it + "URI\":\"" + targets[i].URI + "\",\"" + it + "ID\":" + targets[i].ID).ToArray();
			// Skip(1) drops the "d" pair, so Target gets no key. GetBaseException unwraps any
			// wrapping exceptions to reach the message of the innermost one.
			var error = Assert.ThrowsAny<Exception>(() => Db.Run(c => Host.Read<LinkedEntity>(c, "{" + string.Join(",", fields.Skip(1)) + "}")));
			Assert.Contains("property Target can't be null", error.GetBaseException().Message);

			var uri = Db.Run(c =>
			{
				var item = Host.Read<LinkedEntity>(c, "{" + string.Join(",", fields) + "}");
				Assert.Equal(Db.Uris(targets), TargetUris(item));
				return c.Resolve<IPersistableRepository<LinkedEntity>>().Persist(new[] { item }, null, null)[0];
			});
			Assert.Equal(Db.Uris(targets), KeyUris(Db.Find<LinkedEntity>(uri).Single()));

			// Each of the three types must serialize this payload back to the same text, field
			// order included.
			const string payload = "{\"ID\":7,\"URI\":\"7\"}";
			foreach (var read in new Func<ObjectFactory, string, object>[] { Host.Read<EntityA>, Host.Read<SimpleEntity>, Host.Read<DomainEntity> })
				Assert.Equal(payload, Db.Json(Db.Run(c => read(c, payload))));
		}
	}
}
