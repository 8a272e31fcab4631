/*
 * Stores, loads and queries Domain.DomainEntity records in the Postgres table "my"."D_entity" for
 * each repository interface the class implements. Reads go through Find, which selects rows by ID
 * and builds entities with DConverter, or through Query and Search, which build a LINQ query run
 * by a QueryExecutor. Writes funnel into Persist, which takes IDs from a sequence, rebuilds URIs,
 * sends one call to the persist_D database function and then raises change notifications.
 * Notifications raised inside a transaction wait in a queue that Dispose drains once no
 * transaction is open, and the aggregate-root Create, Update and Delete are built on Find and
 * Persist.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

using NGS;
using NGS.DatabasePersistence;
using NGS.DatabasePersistence.Postgres;
using NGS.DatabasePersistence.Postgres.Converters;
using NGS.DatabasePersistence.Postgres.QueryGeneration;
using NGS.DomainPatterns;
using NGS.Utility;

using _DatabaseCommon.Factorymy_D;

namespace DatabaseRepositorymy
{
	internal class DRepository : IQueryableRepository<Domain.DomainEntity>, IDisposable, IRepository<Domain.DomainEntity>, IPersistableRepository<Domain.DomainEntity>, IAggregateRootRepository<Domain.DomainEntity>
	{
		/// <summary>
		/// Notifications made while a transaction is open wait here, in order, until Dispose runs
		/// with no transaction open.
		/// </summary>
		readonly ConcurrentQueue<NotifyInfo> NotifyQueue = new ConcurrentQueue<NotifyInfo>();
		private readonly IServiceLocator Locator;
		private readonly IDatabaseQuery DatabaseQuery;
		private readonly IPostgresTypeConverter TypeConverter = new DConverter();
		private readonly WeakCache<Domain.DomainEntity> DataCache;
	    private readonly IEagerNotification Notifications;

		public DRepository(IServiceLocator locator, IDatabaseQuery query, IEagerNotification Notifications)
		{
			Locator = locator;
			DatabaseQuery = query;
		    this.Notifications = Notifications;
			DataCache = new WeakCache<Domain.DomainEntity>(this);
		}

		public void Dispose()
		{
			// If a transaction is still open at disposal, queued notifications stay in the queue
			// and are not sent.
			if (DatabaseQuery.InTransaction == false) {
				NotifyInfo notifyItem;
				while (NotifyQueue.TryDequeue(out notifyItem)) {
					Notifications.Notify(notifyItem);
				}
			}
		}
	    public IQueryable<Domain.DomainEntity> Query<TCondition>(ISpecification<TCondition> specification) {
	        // A null specification is allowed and yields an unfiltered query over all rows; a
	        // non-null one must carry a predicate.
	        if((specification != null) && (specification.IsSatisfied == null)) {
	            throw new ArgumentException("Search predicate is not specified");
	        }
	        // DomainEntity must be assignable to the condition type, for example a base type or
	        // interface of it, so each row can be cast to TCondition.
	        if((specification != null) && (typeof(TCondition).IsAssignableFrom(typeof(Domain.DomainEntity)) == false)) {
	            throw new ArgumentException("Specification is not compatible");
	        }
            IQueryable<Domain.DomainEntity> query = new Queryable<Domain.DomainEntity>(new QueryExecutor(DatabaseQuery, Locator));
		    bool found = false;
            if((found == false) && (specification != null)) {
                // When TCondition is exactly DomainEntity the predicate applies directly;
                // otherwise rows are cast to TCondition, filtered and cast back.
                ISpecification<Domain.DomainEntity> filter = specification as ISpecification<Domain.DomainEntity>;
                if (filter != null) {
                    query = query.Where(filter.IsSatisfied);
                } else {
                    query = query.Cast<TCondition>().Where(specification.IsSatisfied).Cast<Domain.DomainEntity>();
                }
            }
            return query;
        }
        public Domain.DomainEntity[] Search<TCondition>(ISpecification<TCondition> specification, int? limit, int? offset) {
			if ((specification != null) && (specification.IsSatisfied == null)) {
				throw new ArgumentException("Search predicate is not specified");
			}
            bool found = false;

            List<Domain.DomainEntity> resultList = new List<Domain.DomainEntity>();

            if (found == false) {
        	    var query = Query(specification);
                // Skip runs before Take, so with limit 10 and offset 5 the result is rows 6 to 15.
                if (offset.HasValue && offset.Value >= 0) {
                    query = query.Skip(offset.Value);
                }
                // Missing or negative limit and offset values are ignored rather than rejected, so
                // a limit of -1 returns every matching row.
                if (limit.HasValue && limit.Value >= 0)  {
                    query = query.Take(limit.Value);
                }
                // AddRange enumerates the query, which is when it is executed against the
                // database.
                resultList.AddRange(query);
            }

            return resultList.ToArray();
        }
		public Domain.DomainEntity[] Find(IEnumerable<string> uris)
		{
			// Null input or a sequence of only nulls returns an empty array with no database call;
			// otherwise null entries are dropped.
			if ( (uris == null) || (uris.Any(it => it != null) == false) ) {
				return new Domain.DomainEntity[0];
			}
            List<String> uriLst = uris.Where(it => it != null).ToList();
            String uriLstStr = PostgresRecordConverter.BuildSimpleUriList(uriLst);
		    var result = new List<Domain.DomainEntity>(uriLst.Count);
			// One query fetches each matching row as a composite value; URIs with no row are
			// simply absent from the result, so callers detect misses by comparing counts.
			DatabaseQueryHelper.Execute(DatabaseQuery, 
				"SELECT r FROM \"my\".\"D_entity\" r WHERE r.\"ID\" IN ("+uriLstStr+")", 
				(dr) => {
				Object firstColumn = dr.GetValue(0);
				// The first column may come back as a TextReader or as a string, and both are read
				// through a TextReader for CreateFromRecord.
				using (var reader = (firstColumn as TextReader) ?? new StringReader(firstColumn as String)) {
					result.Add( DConverter.CreateFromRecord(reader, 0, Locator) );
				}
				} );
			return result.ToArray();
		}
		public String[] Persist(IEnumerable<Domain.DomainEntity> insert, IEnumerable<KeyValuePair<Domain.DomainEntity, Domain.DomainEntity>> update, IEnumerable<Domain.DomainEntity> delete) {
			// Null argument collections count as empty, and each collection is copied so it is
			// enumerated once.
			Domain.DomainEntity[] realInsert = (insert  != null) ? insert.ToArray() : new Domain.DomainEntity[0];
			List<KeyValuePair<Domain.DomainEntity, Domain.DomainEntity>> realUpdate = (update  != null) ? update.ToList() : new List<KeyValuePair<Domain.DomainEntity, Domain.DomainEntity>>();
			Domain.DomainEntity[] realDelete = (delete  != null) ? delete.ToArray() : new Domain.DomainEntity[0];
			if ((realInsert.Length == 0) && (realUpdate.Count == 0) && (realDelete.Length == 0)) {
				//nothing to do
				return new string[0];
			}
			if (realUpdate.Count > 0) {
				// A pair with a null Key carries only the changed value, so originals are loaded
				// by the new values' URIs; if any pair is detached, every pair's Key is replaced
				// with the loaded row.
				if (realUpdate.Any(it => it.Key == null )) {
					//update detached
					var detachedUpdateMap = Find(realUpdate.Select(it => it.Value.URI)).ToDictionary(it => it.URI);
					// A count mismatch, say 3 requested and 2 found, aborts with the missing URIs
					// listed; two pairs with the same URI also trip it, since the IN query returns
					// that row once.
					if (detachedUpdateMap.Count != realUpdate.Count) {
						throw new ArgumentException(("Can't find update value. Requested: {0}, found: {1}. Missing: {2}").With(
							realUpdate.Count,
							detachedUpdateMap.Count,
							String.Join(", ", realUpdate.Select(it => it.Value.URI).Except(detachedUpdateMap.Keys))
						));
					}
					for(int i = 0; i < realUpdate.Count; i++) {
						var tmpDirty = realUpdate[i].Value;
						realUpdate[i] = new KeyValuePair<Domain.DomainEntity, Domain.DomainEntity>(detachedUpdateMap[tmpDirty.URI], tmpDirty);
					}
				}
			}
			// Pairs whose original equals the new value are dropped, so unchanged entities cause
			// no write and no Update notification.
			realUpdate.RemoveAll(kv => kv.Key.Equals(kv.Value) );
			//fill sequence values
			PostgresSequence.Fill(DatabaseQuery, realInsert, "nextval('\"my\".\"D_ID_seq\"'::regclass)::int", (it, seq) => { it.ID = seq; } );

			// Each entity's prepare hook runs before URIs are rebuilt and before its tuple is
			// serialized for the database call.
			foreach (var it in realInsert) { it.__InternalPrepareInsert(); }
			foreach (var kv in realUpdate) { kv.Value.__InternalPrepareUpdate(); }
			foreach (var it in realDelete) { it.__InternalPrepareDelete(); }

			// URIs are derived from the ID, so inserts need the sequence value filled above, and
			// an update whose ID changed gets a new URI, reported below as UriChange.
			foreach (var it in realInsert) { it.URI = DConverter.BuildURI(it.ID); }
			foreach (var kv in realUpdate) { kv.Value.URI = DConverter.BuildURI(kv.Value.ID); }

			// The database write happens before any notification, so an exception from it leaves
			// no notification sent or queued.
			_InternalDoPersist(realInsert, realUpdate, realDelete);
			// Returned URIs follow the order of the insert input.
			String[] newUri = new String[realInsert.Length]; for(int i=0; i < newUri.Length; i++) { newUri[i] = realInsert[i].URI; }

			if (DatabaseQuery.InTransaction) {
				//Notify can only happens on commited transaction
				if (realInsert.Length > 0) { NotifyQueue.Enqueue(new NotifyInfo("my.D", NotifyInfo.OperationEnum.Insert, newUri)); }
				if (realUpdate.Count > 0) {
				// Update notifications name the old URIs taken from the Keys, while UriChange,
				// sent only when some URI differs, names the new ones.
				NotifyQueue.Enqueue(new NotifyInfo("my.D", NotifyInfo.OperationEnum.Update, realUpdate.Select(it => it.Key.URI).ToArray()));
					if (realUpdate.Any(kv => kv.Key.URI != kv.Value.URI)) {
						NotifyQueue.Enqueue(new NotifyInfo("my.D", NotifyInfo.OperationEnum.UriChange, realUpdate.Where(kv => kv.Key.URI != kv.Value.URI).Select(it => it.Value.URI).ToArray() ));
					}
				}
				if (realDelete.Length > 0) { NotifyQueue.Enqueue(new NotifyInfo("my.D", NotifyInfo.OperationEnum.Delete, realDelete.Select(it => it.URI).ToArray() )); }
				//Any notify to current connection invalidates cache
				DataCache.Invalidate(realUpdate.Select(it => it.Key.URI).Union(realDelete.Select(it => it.URI) ) );
			} else {
				// Outside a transaction notifications go out at once, in the order insert, update,
				// UriChange, delete.
				if (realInsert.Length > 0) { Notifications.Notify(new NotifyInfo("my.D", NotifyInfo.OperationEnum.Insert, newUri)); }
				if (realUpdate.Count > 0) {
					Notifications.Notify(new NotifyInfo("my.D", NotifyInfo.OperationEnum.Update, realUpdate.Select(it => it.Key.URI).ToArray()));
					if (realUpdate.Any(kv => kv.Key.URI != kv.Value.URI)) {
						Notifications.Notify(new NotifyInfo("my.D", NotifyInfo.OperationEnum.UriChange, realUpdate.Where(kv => kv.Key.URI != kv.Value.URI).Select(it => it.Value.URI).ToArray() ));
					}
				}
				if (realDelete.Length > 0) { Notifications.Notify(new NotifyInfo("my.D", NotifyInfo.OperationEnum.Delete, realDelete.Select(it => it.URI).ToArray() )); }
			}
			return newUri;
		}
		/// <summary>
		/// Builds one SELECT calling persist_D with four arrays, namely inserts, original update
		/// values, new update values and deletes, each cast to the D_entity array type, and runs it
		/// as a single command.
		/// </summary>
		private void _InternalDoPersist(Domain.DomainEntity[] insertedData, List<KeyValuePair<Domain.DomainEntity, Domain.DomainEntity>> updatedData, Domain.DomainEntity[] deletedData) {

			using(var stream = ChunkedMemoryStream.Create()) {
				var writer = stream.GetWriter();
				writer.Write("SELECT \"my\".\"persist_D\"(");
				PostgresTypedArray.ToArray(writer, insertedData, DConverter.CreateTupleFrom);
				writer.Write("::\"my\".\"D_entity\"[],");
				PostgresTypedArray.ToArray(writer, updatedData.Select(it => it.Key), DConverter.CreateTupleFrom);
				writer.Write("::\"my\".\"D_entity\"[],");
				PostgresTypedArray.ToArray(writer, updatedData.Select(it => it.Value), DConverter.CreateTupleFrom);
				writer.Write("::\"my\".\"D_entity\"[],");
				PostgresTypedArray.ToArray(writer, deletedData, DConverter.CreateTupleFrom);
				writer.Write("::\"my\".\"D_entity\"[]");
				writer.Write(")");
				writer.Flush();
				// The stream is rewound so the command reads the SQL from its start.
				stream.Position = 0;
				Npgsql.NpgsqlCommand databaseCommand = new Npgsql.NpgsqlCommand(stream);
				DatabaseQuery.Execute(databaseCommand);
			}
		}


		/// <summary>
		/// Creates count blank entities, lets initialize fill them, then inserts them; a count of
		/// zero returns an empty array because Persist exits early.
		/// </summary>
		private Domain.DomainEntity[] IAggregateRootRepository_D_Create(int count, Action<Domain.DomainEntity[]> initialize) {
			if (count < 0) {
				throw new ArgumentException("count must be positive: Provided value " + count);
			}
			var result = new Domain.DomainEntity[count];
			for(int i = 0; i < count; i++) { result[i] = new Domain.DomainEntity(); }
			if (initialize != null) {
				initialize(result);
			}
			// Persist sets ID and URI on these same instances, so the returned array carries the
			// stored identities.
			this.Persist(result, null, null);
			return result;
		}
		private Domain.DomainEntity[] IAggregateRootRepository_D_Update(String[] uris, Action<Domain.DomainEntity[]> change) {
			Domain.DomainEntity[] records = Find(uris);
			// A URI that is not found, including a null entry or a duplicate, makes the counts
			// differ and aborts before change runs.
			if (records.Length != uris.Length) {
				throw new ArgumentException(("Can't find my.D with uri: " + String.Join(", ", uris)));
			}
			if (change != null) {
				// Unedited clones keyed by URI become the originals of the update pairs; with no
				// change action nothing is written and the loaded records are returned.
				var originals = records.Select(it => it.Clone()).ToDictionary(it => it.URI);
				change(records);
				Persist(null, records.Select(it => new KeyValuePair<Domain.DomainEntity, Domain.DomainEntity>(originals[it.URI], it) ).ToList(), null);
			}
			return records;
		}
		private void IAggregateRootRepository_D_Delete(String[] uris) {
			// Full records are loaded first so persist_D and the Delete notification receive
			// complete entities and their URIs.
			Domain.DomainEntity[] records = Find(uris);
			if (records.Length != uris.Length) {
				throw new ArgumentException(("Can't find my.D with uri: " + String.Join(", ", uris)));
			}
			Persist(null, null, records);
		}
        /// <summary>
        /// The explicit interface members forward to the methods above.
        /// </summary>
        IQueryable<Domain.DomainEntity> IQueryableRepository<Domain.DomainEntity>.Query<TCondition>(ISpecification<TCondition> specification)
        {
            return Query(specification);
        }

        Domain.DomainEntity[] IQueryableRepository<Domain.DomainEntity>.Search<TCondition>(ISpecification<TCondition> specification, int? limit, int? offset)
        {
            return Search(specification, limit, offset);
        }

        Domain.DomainEntity[] IRepository<Domain.DomainEntity>.Find(IEnumerable<string> uris)
        {
            return Find(uris);
        }

        Domain.DomainEntity[] IAggregateRootRepository<Domain.DomainEntity>.Create(int count, Action<Domain.DomainEntity[]> initialize) {
			return IAggregateRootRepository_D_Create(count, initialize);
		}
		Domain.DomainEntity[] IAggregateRootRepository<Domain.DomainEntity>.Update(String[] uris, Action<Domain.DomainEntity[]> change) {
			return IAggregateRootRepository_D_Update(uris, change);
		}
		void IAggregateRootRepository<Domain.DomainEntity>.Delete(String[] uris) {
			IAggregateRootRepository_D_Delete(uris);
		}
	}
}
