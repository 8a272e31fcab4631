/*
 * Stores and loads Domain.SimpleEntity records in the Postgres table "my"."C_entity" through one
 * class that serves the query, lookup, persist and aggregate-root repository interfaces. Reads go
 * through Query and Search as lazy LINQ over a QueryExecutor, or through Find as a direct SELECT
 * by ID, and CConverter turns each row into an entity. All writes funnel into Persist, which takes
 * IDs from a sequence, builds URIs, sends one call to the persist_C database function and then
 * raises change notifications. Inside a transaction those notifications are queued, and Dispose
 * sends them once no transaction is open. Outside a transaction they are sent at once.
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
	internal class CRepository : IQueryableRepository<Domain.SimpleEntity>, IDisposable, NGS.DomainPatterns.IRepository<Domain.SimpleEntity>, NGS.DomainPatterns.IPersistableRepository<Domain.SimpleEntity>, NGS.DomainPatterns.IAggregateRootRepository<Domain.SimpleEntity>
	{
		#region Fields
		/// <summary>
		/// Holds notifications raised by Persist while a transaction is open, until a Dispose call
		/// runs with no transaction active.
		/// </summary>
		readonly System.Collections.Concurrent.ConcurrentQueue<NGS.DomainPatterns.NotifyInfo> NotifyQueue = new System.Collections.Concurrent.ConcurrentQueue<NGS.DomainPatterns.NotifyInfo>();

		readonly NGS.DomainPatterns.IServiceLocator Locator;
		readonly NGS.DatabasePersistence.IDatabaseQuery DatabaseQuery;

		readonly IPostgresTypeConverter TypeConverter = new _DatabaseCommon.Factorymy_C.CConverter();

		/// <summary>
		/// The cache is bound to this repository, and Persist invalidates the URIs of updated and
		/// deleted entities when it runs inside a transaction.
		/// </summary>
		readonly NGS.DomainPatterns.WeakCache<Domain.SimpleEntity> DataCache;

		readonly NGS.DomainPatterns.IEagerNotification Notifications;
		#endregion

		#region Implementation
		public CRepository(NGS.DomainPatterns.IServiceLocator locator, NGS.DatabasePersistence.IDatabaseQuery query, NGS.DomainPatterns.IEagerNotification Notifications)
		{
			Locator = locator;
			DatabaseQuery = query;
			this.Notifications = Notifications;
			DataCache = new NGS.DomainPatterns.WeakCache<Domain.SimpleEntity>(this);
		}
		#endregion

		/// <summary>
		/// When a transaction is still open, this returns without sending anything and keeps the
		/// queue, so a later Dispose can send it. TryDequeue drains the queue, so each queued
		/// notification is sent once.
		/// </summary>
		public void Dispose()
		{
			NGS.DomainPatterns.NotifyInfo operation;

			if(DatabaseQuery.InTransaction) {
				return;
			}

			while(NotifyQueue.TryDequeue(out operation)) {
				Notifications.Notify(operation);
			}
		}

		#region Queryable Repository
		/// <summary>
		/// A null specification gives the whole table as a lazy IQueryable. TCondition must be
		/// SimpleEntity or a type it derives from or implements; otherwise this throws
		/// ArgumentException before any query is built.
		/// </summary>
		public IQueryable<Domain.SimpleEntity> Query<TCondition>(NGS.DomainPatterns.ISpecification<TCondition> specification)
		{
			if((specification != null) && (null == specification.IsSatisfied))	
				throw new ArgumentException("Search predicate is not specified");

			if((specification != null) && (!typeof(TCondition).IsAssignableFrom(typeof(Domain.SimpleEntity))))	
				throw new ArgumentException("Specification is not compatible");

			IQueryable<Domain.SimpleEntity> data = new Queryable<Domain.SimpleEntity>(new QueryExecutor(DatabaseQuery, this.Locator));

			if((specification != null))  {
				NGS.DomainPatterns.ISpecification<Domain.SimpleEntity> filter = (specification as NGS.DomainPatterns.ISpecification<Domain.SimpleEntity>);

				if(filter != null) {
					data = data.Where(filter.IsSatisfied); // filter data before select for optimization
				} else {
					// The specification targets a base type here, so rows are cast to TCondition
					// for the predicate and back to SimpleEntity to keep the result type.
					data = data.Cast<TCondition>().Where(specification.IsSatisfied).Cast<Domain.SimpleEntity>();
				}
			}
			
			return data;
		}

		public Domain.SimpleEntity[] Search<TCondition>(NGS.DomainPatterns.ISpecification<TCondition> specification, int? limit, int? offset)
		{
			if((specification != null) && (null == specification.IsSatisfied))	
				throw new ArgumentException("Search predicate is not specified");

			List<Domain.SimpleEntity> result = new List<Domain.SimpleEntity>();

			var data = Query(specification);

			// A null or negative offset or limit is ignored. Skip runs before Take, so offset 10
			// with limit 5 returns matches 11 to 15.
			if((offset != null) && (offset.Value >= 0))
				data = data.Skip(offset.Value);

			if((limit != null) && (limit.Value >= 0))
				data = data.Take(limit.Value);

			// Enumerating the query here is what runs it against the database.
			result.AddRange(data);

			return result.ToArray();
		}
		#endregion

		#region Repository
		public Domain.SimpleEntity[] Find(IEnumerable<string> uris)
		{
			// A null sequence, or one holding only nulls, returns an empty array without querying.
			// Otherwise null entries are dropped, and results come back in database order rather
			// than input order.
			if((null == uris) || ( ! uris.Any( it => null != it )))
				return new Domain.SimpleEntity[] { };

			List<string> uriList = uris.Where( it => null != it ).ToList();
			var uriFilter = PostgresRecordConverter.BuildSimpleUriList(uriList);

			List<Domain.SimpleEntity> result = new List<Domain.SimpleEntity>(uriList.Count);

			NGS.DatabasePersistence.DatabaseQueryHelper.Execute(DatabaseQuery, 
				"SELECT r FROM \"my\".\"C_entity\" r WHERE r.\"ID\" IN (" + uriFilter + ")", 
				dr => {
					// The column may arrive as a TextReader or as a string. A string is wrapped in
					// a StringReader, so CreateFromRecord always reads from a TextReader.
					using(System.IO.TextReader reader = dr.GetValue(0) as System.IO.TextReader ?? new System.IO.StringReader(dr.GetValue(0) as string)) {
						result.Add( _DatabaseCommon.Factorymy_C.CConverter.CreateFromRecord(reader, 0, Locator) );
					}
				} );

			return result.ToArray();
		}
		#endregion

		#region Persistable Repository
		/// <summary>
		/// Null collections count as empty, and when all three are empty the call returns at once
		/// without touching the database. The result holds the URIs of inserted entities in insert
		/// order.
		/// </summary>
		public string[] Persist(IEnumerable<Domain.SimpleEntity> insert, IEnumerable<KeyValuePair<Domain.SimpleEntity,Domain.SimpleEntity>> update, IEnumerable<Domain.SimpleEntity> delete)
		{
			Domain.SimpleEntity[] insertedData = insert != null ? insert.ToArray() : new Domain.SimpleEntity[] { };
			var updatedData = update != null ? update.ToList() : new List<KeyValuePair<Domain.SimpleEntity,Domain.SimpleEntity>>();
			Domain.SimpleEntity[] deletedData = delete != null ? delete.ToArray() : new Domain.SimpleEntity[] { };

			if( 0 == insertedData.Length && 0 == updatedData.Count && 0 == deletedData.Length) {
				return new string[] { };
			}

			if(updatedData.Count > 0) {
				// find missing Key updated data
				if(updatedData.Any( it => it.Key == null)) {
					var current = Find(updatedData.Select( it => it.Value.URI )).ToDictionary( it => it.URI );

					if(current.Count != updatedData.Count) {
						throw new ArgumentException("Can't find update value. Requested: {0}, found: {1}. Missing: {2}".With(updatedData.Count, current.Count, string.Join(", ", updatedData.Select( it => it.Value.URI ).Except(current.Keys) ) ) );
					}
					for(int i = 0; i < updatedData.Count; i++) {
						var value = updatedData[i].Value;
						updatedData[i] = new KeyValuePair<Domain.SimpleEntity, Domain.SimpleEntity>(current[value.URI], value) ;
					}
				}
			}

			// Pairs whose old and new values are Equal are dropped, so unchanged entities are
			// neither written nor reported as updated.
			updatedData.RemoveAll( kv => kv.Key.Equals(kv.Value) );

			// IDs must be filled before the URIs below, because each URI is built from the ID.
			NGS.DatabasePersistence.Postgres.PostgresSequence.Fill<Domain.SimpleEntity, int>(DatabaseQuery, insertedData, "nextval('\"my\".\"C_ID_seq\"'::regclass)::int", (it, seq) => it.ID = seq );

			for(int i = 0; i < insertedData.Length; i++)
				insertedData[i].__InternalPrepareInsert();

			foreach(var updated in updatedData)
				updated.Value.__InternalPrepareUpdate();

			for(int i = 0; i < deletedData.Length; i++)
				deletedData[i].__InternalPrepareDelete();

			for(int i = 0; i < insertedData.Length; i++) {
				var item = insertedData[i];

				item.URI = _DatabaseCommon.Factorymy_C.CConverter.BuildURI(item.ID);
			}

			// The new value's URI is rebuilt from its ID while the old value keeps its URI, and
			// the Renamed checks below compare the two.
			foreach(var updated in updatedData)
				updated.Value.URI = _DatabaseCommon.Factorymy_C.CConverter.BuildURI(updated.Value.ID);

			// Inserts, updates and deletes go to the database in a single statement.
			_InternalDoPersist(insertedData, updatedData, deletedData);

			var uriList = new string[insertedData.Length];

			for(int i = 0; i < uriList.Length; i++)
				uriList[i] = insertedData[i].URI;

			// Updated notifications carry the old URIs, and Renamed ones carry the new URIs of
			// just those pairs whose URI changed.
			if(DatabaseQuery.InTransaction) {
				// enqueue notification
				if(insertedData.Length > 0)
					NotifyQueue.Enqueue( new NGS.DomainPatterns.NotifyInfo("my.C", NGS.DomainPatterns.NotifyInfo.OperationEnum.Created, uriList ) );
				if(updatedData.Count > 0) {
					NotifyQueue.Enqueue( new NGS.DomainPatterns.NotifyInfo("my.C", NGS.DomainPatterns.NotifyInfo.OperationEnum.Updated, updatedData.Select( it => it.Key.URI ).ToArray() ) );
					if(updatedData.Any( kv => kv.Key.URI != kv.Value.URI ) ) 
						NotifyQueue.Enqueue( new NGS.DomainPatterns.NotifyInfo("my.C", NGS.DomainPatterns.NotifyInfo.OperationEnum.Renamed, updatedData.Where( kv => kv.Key.URI != kv.Value.URI ).Select( it => it.Value.URI ).ToArray() ) );
				}
				if(deletedData.Length > 0)
					NotifyQueue.Enqueue( new NGS.DomainPatterns.NotifyInfo("my.C", NGS.DomainPatterns.NotifyInfo.OperationEnum.Deleted, deletedData.Select( it => it.URI ).ToArray() ) );

				// invalidate cached data
				DataCache.Invalidate(updatedData.Select( it => it.Key.URI ).Union( deletedData.Select( it => it.URI ) ));
			} else {
				// notify about changes
				if(insertedData.Length > 0)
					Notifications.Notify( new NGS.DomainPatterns.NotifyInfo("my.C", NGS.DomainPatterns.NotifyInfo.OperationEnum.Created, uriList ) );
				if(updatedData.Count > 0) {
					Notifications.Notify( new NGS.DomainPatterns.NotifyInfo("my.C", NGS.DomainPatterns.NotifyInfo.OperationEnum.Updated, updatedData.Select( it => it.Key.URI ).ToArray() ) );
					if(updatedData.Any( kv => kv.Key.URI != kv.Value.URI ) ) 
						Notifications.Notify( new NGS.DomainPatterns.NotifyInfo("my.C", NGS.DomainPatterns.NotifyInfo.OperationEnum.Renamed, updatedData.Where( kv => kv.Key.URI != kv.Value.URI ).Select( it => it.Value.URI ).ToArray() ) );
				}
				if(deletedData.Length > 0)
					Notifications.Notify( new NGS.DomainPatterns.NotifyInfo("my.C", NGS.DomainPatterns.NotifyInfo.OperationEnum.Deleted, deletedData.Select( it => it.URI ).ToArray() ) );
			}

			return uriList;
		}

		/// <summary>
		/// Writes SELECT "my"."persist_C"(inserts, old values, new values, deletes), each argument
		/// a typed array literal cast to "my"."C_entity"[]. The old and new arrays are both taken
		/// from updatedData in the same order, so their n-th elements form a pair.
		/// </summary>
		void _InternalDoPersist(Domain.SimpleEntity[] insertedData, List<KeyValuePair<Domain.SimpleEntity,Domain.SimpleEntity>> updatedData, Domain.SimpleEntity[] deletedData)
		{
			using(var stream = ChunkedMemoryStream.Create())  {
				var writer = stream.GetWriter();
				writer.Write("SELECT \"my\".\"persist_C\"(");

				// insert
				NGS.DatabasePersistence.Postgres.PostgresTypedArray.ToArray(writer, insertedData, _DatabaseCommon.Factorymy_C.CConverter.CreateTupleFrom);
				
				writer.Write("::\"my\".\"C_entity\"[],");

				// update/old
				NGS.DatabasePersistence.Postgres.PostgresTypedArray.ToArray(writer, updatedData.Select( it => it.Key ), _DatabaseCommon.Factorymy_C.CConverter.CreateTupleFrom);
				
				writer.Write("::\"my\".\"C_entity\"[],");

				// update/new
				NGS.DatabasePersistence.Postgres.PostgresTypedArray.ToArray(writer, updatedData.Select( it => it.Value ), _DatabaseCommon.Factorymy_C.CConverter.CreateTupleFrom);

				writer.Write("::\"my\".\"C_entity\"[],");

				// delete
				NGS.DatabasePersistence.Postgres.PostgresTypedArray.ToArray(writer, deletedData, _DatabaseCommon.Factorymy_C.CConverter.CreateTupleFrom);

				writer.Write("::\"my\".\"C_entity\"[]");

				writer.Write(")");
				
				writer.Flush();
				// Rewinds the stream so the command reads the SQL from its start.
				stream.Position = 0;

				var command = new Npgsql.NpgsqlCommand(stream);
				DatabaseQuery.Execute(command);
			}
		}
		#endregion	
		#region IAggregate repository
		/// <summary>
		/// A count of 0 creates nothing, and Persist returns early. The initialize callback runs on
		/// unsaved entities before Persist assigns their IDs and URIs.
		/// </summary>
		Domain.SimpleEntity[] NGS.DomainPatterns.IAggregateRootRepository<Domain.SimpleEntity>.Create(int count, Action<Domain.SimpleEntity[]> initialize)
		{
			if(count < 0)
				throw new ArgumentException("count must be positive: Provided value " + count);

			var result = new Domain.SimpleEntity[count];
			for(int i = 0; i < count; i++)
				result[i] = new Domain.SimpleEntity();

			if(null != initialize)
				initialize(result);

			Persist(result, null, null);

			return result;
		}

		/// <summary>
		/// Every URI must be found, or an ArgumentException is thrown. Clones taken before the
		/// change serve as old values for Persist. A null change writes nothing and returns the
		/// loaded entities.
		/// </summary>
		Domain.SimpleEntity[] NGS.DomainPatterns.IAggregateRootRepository<Domain.SimpleEntity>.Update(string[] uris, Action<Domain.SimpleEntity[]> change)
		{
			var result = this.Find(uris);

			if(result.Length != uris.Length)
				throw new ArgumentException("Can't find my.C with uri: " + string.Join(", ", uris));

			if(null != change) {
				var clones = result.Select( it => it.Clone() ).ToDictionary( it => it.URI );
				change(result);

				Persist(null, result.Select( it => new KeyValuePair<Domain.SimpleEntity, Domain.SimpleEntity>(clones[it.URI], it) ).ToList(), null);
			}

			return result;
		}

		/// <summary>
		/// Deletes only when every URI is found, passing the loaded entities to Persist.
		/// </summary>
		void NGS.DomainPatterns.IAggregateRootRepository<Domain.SimpleEntity>.Delete(string[] uris)
		{
			var result = this.Find(uris);

			if(result.Length != uris.Length)
				throw new ArgumentException("Can't find my.C with uri: " + string.Join(", ", uris));

			Persist(null, null, result);
		}
		#endregion

		#region IQueryableRepository implementation
		IQueryable<Domain.SimpleEntity> IQueryableRepository<Domain.SimpleEntity>.Query<TCondition>(ISpecification<TCondition> specification)
		{
			return Query<TCondition>(specification);
		}

		Domain.SimpleEntity[] IQueryableRepository<Domain.SimpleEntity>.Search<TCondition>(ISpecification<TCondition> specification, int? limit, int? offset)
		{
			return Search<TCondition>(specification, limit, offset);
		}
		#endregion

		#region IRepository implementation
		Domain.SimpleEntity[] NGS.DomainPatterns.IRepository<Domain.SimpleEntity>.Find(IEnumerable<string> uris)
		{
			return Find(uris);
		}
		#endregion

	}
}
