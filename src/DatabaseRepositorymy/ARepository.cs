/*
 * Reads, filters, saves and deletes EntityA rows in the PostgreSQL table "my"."A_entity". Reads go
 * through AConverter, which turns record text into entities. Writes funnel into Persist, which
 * assigns sequence IDs and URIs, sends a single persist_A call, and then reports changes. The
 * aggregate-root methods Create, Update and Delete first load or build the entities and then call
 * Persist. Change notices wait in NotifyQueue while the query is in a transaction and go straight
 * to the notifier otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using NGS;
using NGS.DomainPatterns;
using NGS.DomainPatterns.Exceptions;
using NGS.DatabasePersistence;
using NGS.DatabasePersistence.Postgres;
using NGS.DatabasePersistence.Postgres.Converters;
using NGS.DatabasePersistence.Postgres.QueryGeneration;

using NGS.Utility;

namespace DatabaseRepositorymy
{
	/// <summary>
	/// Repository for my.A rows of Domain.EntityA in PostgreSQL. Change notifications raised
	/// inside a transaction are held in NotifyQueue and sent only when Dispose runs outside a
	/// transaction.
	/// </summary>
	internal class ARepository : IQueryableRepository<Domain.EntityA>, IDisposable, NGS.DomainPatterns.IRepository<Domain.EntityA>, NGS.DomainPatterns.IPersistableRepository<Domain.EntityA>, NGS.DomainPatterns.IAggregateRootRepository<Domain.EntityA>
	{
		#region Fields
		/// <summary>
		/// Holds notices produced inside a transaction until a Dispose runs outside one; a
		/// ConcurrentQueue lets Dispose drain it with TryDequeue.
		/// </summary>
		readonly System.Collections.Concurrent.ConcurrentQueue<NGS.DomainPatterns.NotifyInfo> NotifyQueue = new System.Collections.Concurrent.ConcurrentQueue<NGS.DomainPatterns.NotifyInfo>();

		/// <summary>
		/// Passed to AConverter for every record read and to the QueryExecutor behind Query.
		/// </summary>
		readonly NGS.DomainPatterns.IServiceLocator Locator;
		/// <summary>
		/// The one query every read and write runs on; its InTransaction flag decides whether
		/// notices are queued or sent at once.
		/// </summary>
		readonly NGS.DatabasePersistence.IDatabaseQuery DatabaseQuery;

		readonly IPostgresTypeConverter TypeConverter = new _DatabaseCommon.Factorymy_A.AConverter();

		/// <summary>
		/// Invalidated for the old and deleted URIs of a persist made inside a transaction.
		/// </summary>
		readonly NGS.DomainPatterns.WeakCache<Domain.EntityA> DataCache;

		/// <summary>
		/// The shared notifier that receives every Created, Updated, Renamed and Deleted notice
		/// this repository sends.
		/// </summary>
		readonly NGS.DomainPatterns.IEagerNotification Notifications;
		#endregion

		#region Implementation
		public ARepository(NGS.DomainPatterns.IServiceLocator locator, NGS.DatabasePersistence.IDatabaseQuery query, NGS.DomainPatterns.IEagerNotification Notifications)
		{
			Locator = locator;
			DatabaseQuery = query;
			this.Notifications = Notifications;
			// The cache is built around this repository itself.
			DataCache = new NGS.DomainPatterns.WeakCache<Domain.EntityA>(this);
		}
		#endregion

		public void Dispose()
		{
			NGS.DomainPatterns.NotifyInfo operation;

			// Inside a transaction the queued notices stay where they are, so nothing is reported
			// for changes that have not been committed yet.
			if(DatabaseQuery.InTransaction) {
				return;
			}

			while(NotifyQueue.TryDequeue(out operation)) {
				Notifications.Notify(operation);
			}
		}

		#region Queryable Repository
		public IQueryable<Domain.EntityA> Query<TCondition>(NGS.DomainPatterns.ISpecification<TCondition> specification)
		{
			// A null specification means no filter and skips both checks; a non-null one must
			// carry a predicate.
			if((specification != null) && (null == specification.IsSatisfied))	
				throw new ArgumentException("Search predicate is not specified");

			// EntityA must be usable as a TCondition, because the rows are cast to TCondition
			// before the predicate runs.
			if((specification != null) && (!typeof(TCondition).IsAssignableFrom(typeof(Domain.EntityA))))	
				throw new ArgumentException("Specification is not compatible");

			// The query is only composed here; it runs when it is enumerated, as Search does with
			// AddRange.
			IQueryable<Domain.EntityA> data = new Queryable<Domain.EntityA>(new QueryExecutor(DatabaseQuery, this.Locator));

			if((specification != null))  {
				NGS.DomainPatterns.ISpecification<Domain.EntityA> filter = (specification as NGS.DomainPatterns.ISpecification<Domain.EntityA>);

				if(filter != null) {
					// A specification written for EntityA filters directly. Otherwise the rows are
					// cast to TCondition, filtered, and cast back.
					data = data.Where(filter.IsSatisfied); // filter data before select for optimization
				} else {
					data = data.Cast<TCondition>().Where(specification.IsSatisfied).Cast<Domain.EntityA>();
				}
			}
			
			return data;
		}

		/// <summary>
		/// Returns every matching row when both limit and offset are null or negative.
		/// </summary>
		public Domain.EntityA[] Search<TCondition>(NGS.DomainPatterns.ISpecification<TCondition> specification, int? limit, int? offset)
		{
			if((specification != null) && (null == specification.IsSatisfied))	
				throw new ArgumentException("Search predicate is not specified");

			List<Domain.EntityA> result = new List<Domain.EntityA>();

			var data = Query(specification);

			// Offset is applied before limit, so offset 10 with limit 5 yields rows 11 to 15 of
			// the query order. A negative value is ignored, not rejected.
			if((offset != null) && (offset.Value >= 0))
				data = data.Skip(offset.Value);

			if((limit != null) && (limit.Value >= 0))
				data = data.Take(limit.Value);

			result.AddRange(data);

			return result.ToArray();
		}
		#endregion

		#region Repository
		public Domain.EntityA[] Find(IEnumerable<string> uris)
		{
			// An input of null, an empty list or only null URIs returns an empty array without
			// touching the database.
			if((null == uris) || ( ! uris.Any( it => null != it )))
				return new Domain.EntityA[] { };

			List<string> uriList = uris.Where( it => null != it ).ToList();
			var uriFilter = PostgresRecordConverter.BuildSimpleUriList(uriList);

			List<Domain.EntityA> result = new List<Domain.EntityA>(uriList.Count);

			// Nothing here reorders the rows to match uris, so callers compare counts rather than
			// positions.
			NGS.DatabasePersistence.DatabaseQueryHelper.Execute(DatabaseQuery, 
				"SELECT r FROM \"my\".\"A_entity\" r WHERE r.\"ID\" IN (" + uriFilter + ")", 
				dr => {
					// The column can arrive either as a reader or as plain text; both cases are
					// read through one TextReader, starting at context 0.
					using(System.IO.TextReader reader = dr.GetValue(0) as System.IO.TextReader ?? new System.IO.StringReader(dr.GetValue(0) as string)) {
						result.Add( _DatabaseCommon.Factorymy_A.AConverter.CreateFromRecord(reader, 0, Locator) );
					}
				} );

			return result.ToArray();
		}
		#endregion

		#region Persistable Repository
		/// <summary>
		/// Any of the three lists may be null and is then treated as empty. The returned URIs are
		/// those of the inserted items only, in input order.
		/// </summary>
		public string[] Persist(IEnumerable<Domain.EntityA> insert, IEnumerable<KeyValuePair<Domain.EntityA,Domain.EntityA>> update, IEnumerable<Domain.EntityA> delete)
		{
			Domain.EntityA[] insertedData = insert != null ? insert.ToArray() : new Domain.EntityA[] { };
			var updatedData = update != null ? update.ToList() : new List<KeyValuePair<Domain.EntityA,Domain.EntityA>>();
			Domain.EntityA[] deletedData = delete != null ? delete.ToArray() : new Domain.EntityA[] { };

			// With nothing to do, no SQL runs and no notice is sent.
			if( 0 == insertedData.Length && 0 == updatedData.Count && 0 == deletedData.Length) {
				return new string[] { };
			}

			if(updatedData.Count > 0) {
				// find missing Key updated data
				if(updatedData.Any( it => it.Key == null)) {
					// If any pair lacks its old value, every pair gets the stored row looked up by
					// the new value's URI. For example, three updates with only two rows found
					// throw, naming the missing URI.
					var current = Find(updatedData.Select( it => it.Value.URI )).ToDictionary( it => it.URI );

					if(current.Count != updatedData.Count) {
						throw new ArgumentException("Can't find update value. Requested: {0}, found: {1}. Missing: {2}".With(updatedData.Count, current.Count, string.Join(", ", updatedData.Select( it => it.Value.URI ).Except(current.Keys) ) ) );
					}
					// This replaces the Key of each pair, including pairs that already had one.
					for(int i = 0; i < updatedData.Count; i++) {
						var value = updatedData[i].Value;
						updatedData[i] = new KeyValuePair<Domain.EntityA, Domain.EntityA>(current[value.URI], value) ;
					}
				}
			}

			// Pairs whose old and new values are equal are dropped, so they are neither written
			// nor reported as Updated.
			updatedData.RemoveAll( kv => kv.Key.Equals(kv.Value) );

			// Each inserted item gets its ID from the "my"."A_ID_seq" sequence before its URI is
			// built from that ID.
			NGS.DatabasePersistence.Postgres.PostgresSequence.Fill<Domain.EntityA, int>(DatabaseQuery, insertedData, "nextval('\"my\".\"A_ID_seq\"'::regclass)::int", (it, seq) => it.ID = seq );

			// All prepare hooks run before any URI is set, and the URIs are set before the SQL is
			// written.
			for(int i = 0; i < insertedData.Length; i++)
				insertedData[i].__InternalPrepareInsert();

			foreach(var updated in updatedData)
				updated.Value.__InternalPrepareUpdate();

			for(int i = 0; i < deletedData.Length; i++)
				deletedData[i].__InternalPrepareDelete();

			for(int i = 0; i < insertedData.Length; i++) {
				var item = insertedData[i];

				// The URI is the ID in invariant text, so ID 42 becomes "42".
				item.URI = _DatabaseCommon.Factorymy_A.AConverter.BuildURI(item.ID);
			}

			foreach(var updated in updatedData)
				updated.Value.URI = _DatabaseCommon.Factorymy_A.AConverter.BuildURI(updated.Value.ID);

			// Notices are sent only after this call, so a failing persist reports nothing.
			_InternalDoPersist(insertedData, updatedData, deletedData);

			var uriList = new string[insertedData.Length];

			for(int i = 0; i < uriList.Length; i++)
				uriList[i] = insertedData[i].URI;

			if(DatabaseQuery.InTransaction) {
				// enqueue notification
				if(insertedData.Length > 0)
					NotifyQueue.Enqueue( new NGS.DomainPatterns.NotifyInfo("my.A", NGS.DomainPatterns.NotifyInfo.OperationEnum.Created, uriList ) );
				// Updated lists the old URIs. Renamed lists the new URIs of only those pairs whose
				// URI changed.
				if(updatedData.Count > 0) {
					NotifyQueue.Enqueue( new NGS.DomainPatterns.NotifyInfo("my.A", NGS.DomainPatterns.NotifyInfo.OperationEnum.Updated, updatedData.Select( it => it.Key.URI ).ToArray() ) );
					if(updatedData.Any( kv => kv.Key.URI != kv.Value.URI ) ) 
						NotifyQueue.Enqueue( new NGS.DomainPatterns.NotifyInfo("my.A", NGS.DomainPatterns.NotifyInfo.OperationEnum.Renamed, updatedData.Where( kv => kv.Key.URI != kv.Value.URI ).Select( it => it.Value.URI ).ToArray() ) );
				}
				if(deletedData.Length > 0)
					NotifyQueue.Enqueue( new NGS.DomainPatterns.NotifyInfo("my.A", NGS.DomainPatterns.NotifyInfo.OperationEnum.Deleted, deletedData.Select( it => it.URI ).ToArray() ) );

				// invalidate cached data
				DataCache.Invalidate(updatedData.Select( it => it.Key.URI ).Union( deletedData.Select( it => it.URI ) ));
			} else {
				// notify about changes
				if(insertedData.Length > 0)
					Notifications.Notify( new NGS.DomainPatterns.NotifyInfo("my.A", NGS.DomainPatterns.NotifyInfo.OperationEnum.Created, uriList ) );
				if(updatedData.Count > 0) {
					Notifications.Notify( new NGS.DomainPatterns.NotifyInfo("my.A", NGS.DomainPatterns.NotifyInfo.OperationEnum.Updated, updatedData.Select( it => it.Key.URI ).ToArray() ) );
					if(updatedData.Any( kv => kv.Key.URI != kv.Value.URI ) ) 
						Notifications.Notify( new NGS.DomainPatterns.NotifyInfo("my.A", NGS.DomainPatterns.NotifyInfo.OperationEnum.Renamed, updatedData.Where( kv => kv.Key.URI != kv.Value.URI ).Select( it => it.Value.URI ).ToArray() ) );
				}
				if(deletedData.Length > 0)
					Notifications.Notify( new NGS.DomainPatterns.NotifyInfo("my.A", NGS.DomainPatterns.NotifyInfo.OperationEnum.Deleted, deletedData.Select( it => it.URI ).ToArray() ) );
			}

			return uriList;
		}

		void _InternalDoPersist(Domain.EntityA[] insertedData, List<KeyValuePair<Domain.EntityA,Domain.EntityA>> updatedData, Domain.EntityA[] deletedData)
		{
			// Builds a single SQL text holding four typed arrays in the order insert, old update
			// values, new update values and delete, matching the parameters of "my"."persist_A".
			using(var stream = ChunkedMemoryStream.Create())  {
				var writer = stream.GetWriter();
				writer.Write("SELECT \"my\".\"persist_A\"(");

				// insert
				NGS.DatabasePersistence.Postgres.PostgresTypedArray.ToArray(writer, insertedData, _DatabaseCommon.Factorymy_A.AConverter.CreateTupleFrom);
				
				writer.Write("::\"my\".\"A_entity\"[],");

				// update/old
				NGS.DatabasePersistence.Postgres.PostgresTypedArray.ToArray(writer, updatedData.Select( it => it.Key ), _DatabaseCommon.Factorymy_A.AConverter.CreateTupleFrom);
				
				writer.Write("::\"my\".\"A_entity\"[],");

				// update/new
				NGS.DatabasePersistence.Postgres.PostgresTypedArray.ToArray(writer, updatedData.Select( it => it.Value ), _DatabaseCommon.Factorymy_A.AConverter.CreateTupleFrom);

				writer.Write("::\"my\".\"A_entity\"[],");

				// delete
				NGS.DatabasePersistence.Postgres.PostgresTypedArray.ToArray(writer, deletedData, _DatabaseCommon.Factorymy_A.AConverter.CreateTupleFrom);

				writer.Write("::\"my\".\"A_entity\"[]");

				writer.Write(")");
				
				// The writer buffers its text, so it must be flushed before the stream's contents
				// are turned into the command text.
				writer.Flush();
				stream.Position = 0;

				var command = new Npgsql.NpgsqlCommand(stream);
				DatabaseQuery.Execute(command);
			}
		}
		#endregion	
		#region IAggregate repository
		Domain.EntityA[] NGS.DomainPatterns.IAggregateRootRepository<Domain.EntityA>.Create(int count, Action<Domain.EntityA[]> initialize)
		{
			// A count of zero is allowed: it gives an empty array, and Persist returns early.
			if(count < 0)
				throw new ArgumentException("count must be positive: Provided value " + count);

			var result = new Domain.EntityA[count];
			for(int i = 0; i < count; i++)
				result[i] = new Domain.EntityA();

			if(null != initialize)
				initialize(result);

			// Persist gives each new item its ID and URI in place, so the returned array already
			// carries them.
			Persist(result, null, null);

			return result;
		}

		Domain.EntityA[] NGS.DomainPatterns.IAggregateRootRepository<Domain.EntityA>.Update(string[] uris, Action<Domain.EntityA[]> change)
		{
			var result = this.Find(uris);

			// A count mismatch means at least one URI had no row, and the message lists every URI
			// that was requested.
			if(result.Length != uris.Length)
				throw new ArgumentException("Can't find my.A with uri: " + string.Join(", ", uris));

			if(null != change) {
				// The clones are taken before change runs, so each pair sent to Persist is (state
				// as loaded, state after change). The dictionary is keyed by the URI from before
				// the change.
				var clones = result.Select( it => it.Clone() ).ToDictionary( it => it.URI );
				change(result);

				// When change is null, nothing is persisted and the loaded entities are returned
				// as they are.
				Persist(null, result.Select( it => new KeyValuePair<Domain.EntityA, Domain.EntityA>(clones[it.URI], it) ).ToList(), null);
			}

			return result;
		}

		void NGS.DomainPatterns.IAggregateRootRepository<Domain.EntityA>.Delete(string[] uris)
		{
			var result = this.Find(uris);

			if(result.Length != uris.Length)
				throw new ArgumentException("Can't find my.A with uri: " + string.Join(", ", uris));

			// Deletes the entities as loaded, so the Deleted notice carries their stored URIs.
			Persist(null, null, result);
		}
		#endregion

		#region IQueryableRepository implementation
		IQueryable<Domain.EntityA> IQueryableRepository<Domain.EntityA>.Query<TCondition>(ISpecification<TCondition> specification)
		{
			return Query<TCondition>(specification);
		}

		Domain.EntityA[] IQueryableRepository<Domain.EntityA>.Search<TCondition>(ISpecification<TCondition> specification, int? limit, int? offset)
		{
			return Search<TCondition>(specification, limit, offset);
		}
		#endregion

		#region IRepository implementation
		Domain.EntityA[] NGS.DomainPatterns.IRepository<Domain.EntityA>.Find(IEnumerable<string> uris)
		{
			return Find(uris);
		}
		#endregion

	}
}
