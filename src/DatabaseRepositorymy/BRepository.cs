/*
 * Stores and loads Domain.LinkedEntity records in the Postgres table "my"."B_entity". Reads go
 * either through a LINQ queryable backed by QueryExecutor or through Find, which selects whole
 * rows by ID and turns each into an entity with BConverter. Persist cleans up the insert, update
 * and delete sets, takes IDs from a sequence, rebuilds URIs and writes everything in one call to
 * "my"."persist_B". It then sends change notices right away, or queues them while a transaction is
 * open so that Dispose can send them later. Create, Update and Delete are built on Find and
 * Persist.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using Npgsql;
using NGS;
using NGS.Common;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Remotion.Linq;
using NGS.Utility;
using NGS.DatabasePersistence;
using NGS.DatabasePersistence.Postgres;
using NGS.DatabasePersistence.Postgres.QueryGeneration;
using NGS.DatabasePersistence.Postgres.Converters;
using NGS.DomainPatterns;
using _DatabaseCommon.Factorymy_B;
using _DatabaseCommon.Factorymy_D;


namespace DatabaseRepositorymy
{
	internal class BRepository : IQueryableRepository<Domain.LinkedEntity>, IDisposable, IRepository<Domain.LinkedEntity>, IPersistableRepository<Domain.LinkedEntity>, IAggregateRootRepository<Domain.LinkedEntity>
	{
			readonly IServiceLocator Locator;
			readonly IDatabaseQuery DatabaseQuery;
			/// <summary>
			/// Weak cache over this repository; Persist removes the URIs of updated and deleted
			/// records from it when a transaction is open.
			/// </summary>
			readonly WeakCache<Domain.LinkedEntity> DataCache;
			/// <summary>
			/// Holds the notices that Persist makes during a transaction, in order, until Dispose
			/// drains them.
			/// </summary>
			readonly ConcurrentQueue<NotifyInfo> NotifyQueue = new ConcurrentQueue<NotifyInfo>();
			readonly IPostgresTypeConverter TypeConverter = new _DatabaseCommon.Factorymy_B.BConverter();
			readonly IEagerNotification Notifications;




			/// <summary>
			/// The cache is created last because it takes this repository as its argument.
			/// </summary>
			public BRepository(IServiceLocator locator, IDatabaseQuery query, IEagerNotification Notifications)
			{
				this.Locator = locator;
				this.DatabaseQuery = query;
				this.Notifications = Notifications;

				this.DataCache = new WeakCache<Domain.LinkedEntity>(this);
			}

			public void Dispose()
			{
				// If a transaction is still open when Dispose runs, queued notices stay in the
				// queue and are not sent.
				if (!DatabaseQuery.InTransaction)
				{
					NotifyInfo info;
					while(NotifyQueue.TryDequeue(out info))
					{
						this.Notifications.Notify(info);
					}
				}
			}


			#region IQueryableRepository<LinkedEntity> Members

			/// <summary>
			/// A null specification returns the unfiltered queryable. A specification whose
			/// IsSatisfied is null throws. TCondition must be LinkedEntity or a type it can be
			/// assigned to, such as a base type or an interface.
			/// </summary>
			public IQueryable<Domain.LinkedEntity> Query<TCondition>(ISpecification<TCondition> specification)
			{
				if(specification != null && specification.IsSatisfied == null)
				{
					throw new ArgumentException("Search predicate is not specified");
				}
				if(specification != null && !typeof(TCondition).IsAssignableFrom(typeof(Domain.LinkedEntity)))
				{
					throw new ArgumentException("Specification is not compatible");
				}

				var queryable = new Queryable<Domain.LinkedEntity>(new QueryExecutor(DatabaseQuery, Locator))
					as IQueryable<Domain.LinkedEntity>;

				var done = false;

#line hidden
				if(!done)
				{
					if(specification != null)
					{
						// A predicate written directly over LinkedEntity is applied as is. Any
						// other predicate needs the elements cast to TCondition and then cast
						// back.
						var conditionIsTResult = specification as ISpecification<Domain.LinkedEntity>;
						if (conditionIsTResult != null)
						{
							queryable = queryable.Where(conditionIsTResult.IsSatisfied);
						}
						else
						{
							queryable = queryable.Cast<TCondition>().Where(specification.IsSatisfied)
							.Cast<Domain.LinkedEntity>()
							;
						}
					}
				}

				return queryable;
			}

			/// <summary>
			/// Query checks the specification again. The query only runs when AddRange enumerates
			/// it.
			/// </summary>
			public Domain.LinkedEntity[] Search<TCondition>(ISpecification<TCondition> specification, int? limit, int? offset)
			{
				if(specification != null && specification.IsSatisfied == null)
				{
					throw new ArgumentException("Search predicate is not specified");
				}

				var done = false;
				List<Domain.LinkedEntity> result = new List<Domain.LinkedEntity>();


				if(!done)
				{
				var queryable = Query<TCondition>(specification);
				// Negative or null limit and offset are ignored. Skip is applied before Take, so
				// limit 10 with offset 5 yields the sixth to fifteenth rows.
				if(offset.HasValue && offset.Value >= 0)
					queryable = queryable.Skip(offset.Value);
				if(limit.HasValue && limit.Value >= 0)
					queryable = queryable.Take(limit.Value);

					result.AddRange(queryable);
				}

				return result.ToArray();
			}

			#endregion

			#region IRepository<LinkedEntity> Members

			public Domain.LinkedEntity[] Find(IEnumerable<string> uris)
			{
				// A null input, or one holding only nulls, returns an empty array without touching
				// the database.
				if(uris == null || !uris.Any(it => it != null)) return new Domain.LinkedEntity[0];
				
				var _uris = uris.Where(it => it != null).ToList();

				// Null URIs are dropped before the IN list is built. Because SQL IN matches each
				// row once, a duplicate URI still gives one entity. So the result can be shorter
				// than the input, and its order is the order the database returns.
				var _searchList = PostgresRecordConverter.BuildSimpleUriList(_uris);
				var result = new List<Domain.LinkedEntity>(_uris.Count);
				
				DatabaseQueryHelper.Execute(DatabaseQuery, @"SELECT r FROM ""my"".""B_entity"" r WHERE r.""ID"" IN ("+_searchList+")", (IDataReader dr) =>
				{
					// Column 0 is the whole row as a composite value, read either as a TextReader
					// or as a string.
					var _value = dr.GetValue(0);
					using(var reader = (_value as TextReader) ?? new StringReader(_value as String))
					{
						result.Add(BConverter.CreateFromRecord(reader, 0, Locator));
					}
					return;
				});


				return result.ToArray();
			}


			#endregion


			public string[] Persist(IEnumerable<Domain.LinkedEntity> insert, IEnumerable<KeyValuePair<Domain.LinkedEntity, Domain.LinkedEntity>> update, IEnumerable<Domain.LinkedEntity> delete)
			{
				// Null sets are treated as empty.
				var insertArray = insert != null ? insert.ToArray() : new Domain.LinkedEntity[0];
				var updateList = update != null ? update.ToList() : new List<KeyValuePair<Domain.LinkedEntity, Domain.LinkedEntity>>();
				var deleteArray = delete != null ? delete.ToArray() : new Domain.LinkedEntity[0];
				
				//if there is nothing, do nothing
				if(insertArray.Length == 0 && updateList.Count == 0 && deleteArray.Length == 0) return new String[0];

				if(updateList.Count > 0)
				{
					// If any update pair lacks its original, originals for every pair are loaded
					// by the new value's URI and replace all Keys, including ones that were given.
					// For example, if 3 updates are requested and 2 are found, it throws and lists
					// the missing URI. Duplicate URIs make ToDictionary throw.
					if(updateList.Any(it => it.Key == null))
					{
						var existing = Find(updateList.Select(it => it.Value.URI)).ToDictionary(it => it.URI);

						if(existing.Count != updateList.Count)
						{
							throw new ArgumentException("Can't find update value. Requested: {0}, found: {1}. Missing: {2}"
														.With(updateList.Count, existing.Count, String.Join(", ", updateList.Select(it => it.Value.URI).Except(existing.Keys)))
														);
						}

						for(var i = 0; i < updateList.Count; ++i)
						{
							var newVal = updateList[i].Value;
							updateList[i] = new KeyValuePair<Domain.LinkedEntity, Domain.LinkedEntity>(existing[newVal.URI], newVal);
						}
					}
				}

				//remove all unchanged data
				updateList.RemoveAll(kv => kv.Key.Equals(kv.Value));


				// Each insert gets its ID from "my"."B_ID_seq" before its URI is built from that
				// ID.
				PostgresSequence.Fill(DatabaseQuery, insertArray, @"nextval('""my"".""B_ID_seq""'::regclass)::int", (it, seq) => { it.ID = seq; });
				for(var i = 0; i < insertArray.Length; ++i) insertArray[i].__InternalPrepareInsert();
				foreach(var kv in updateList) kv.Value.__InternalPrepareUpdate();
				for(var i = 0; i < deleteArray.Length; ++i) deleteArray[i].__InternalPrepareDelete();

				// URIs are rebuilt from IDs after the prepare hooks run, so a URI set by the
				// caller is overwritten. The _d* URIs come from the target IDs.
				for(var i = 0; i < insertArray.Length; ++i)
				{
					var data = insertArray[i];

					data.__ReapplyReferences();
					data.URI = BConverter.BuildURI(data.ID);
					data._dURI = DConverter.BuildURI(data.TargetId);
					data._d1URI = DConverter.BuildURI(data.Target1Id);
					data._d2URI = DConverter.BuildURI(data.Target2Id);
					data._d22URI = DConverter.BuildURI(data.Target22Id);
					data._d233URI = DConverter.BuildURI(data.Target233Id);
					data._d3URI = DConverter.BuildURI(data.Target3Id);
				}
				foreach(var kv in updateList)
				{
					kv.Value.__ReapplyReferences();
					kv.Value.URI = BConverter.BuildURI(kv.Value.ID);
					kv.Value._dURI = DConverter.BuildURI(kv.Value.TargetId);
					kv.Value._d1URI = DConverter.BuildURI(kv.Value.Target1Id);
					kv.Value._d2URI = DConverter.BuildURI(kv.Value.Target2Id);
					kv.Value._d22URI = DConverter.BuildURI(kv.Value.Target22Id);
					kv.Value._d233URI = DConverter.BuildURI(kv.Value.Target233Id);
					kv.Value._d3URI = DConverter.BuildURI(kv.Value.Target3Id);
				}
				

				_InternalDoPersist(insertArray, updateList, deleteArray);
				
				var insertedURIs = new String[insertArray.Length];
				for(var i = 0; i < insertedURIs.Length; ++i) insertedURIs[i] = insertArray[i].URI;

				// Inside a transaction, notices are queued for Dispose. Outside one, they are sent
				// at once.
				if(DatabaseQuery.InTransaction)
				{
					if(insertArray.Length > 0)
						NotifyQueue.Enqueue(new NotifyInfo("my.B", NotifyInfo.OperationEnum.Create, insertedURIs));
					if(updateList.Count > 0)
					{
						// The Edit notice lists the original URIs. The ChangeURI notice lists the
						// new URIs, and only for pairs whose URI changed.
						NotifyQueue.Enqueue(new NotifyInfo("my.B", NotifyInfo.OperationEnum.Edit, updateList.Select(it => it.Key.URI).ToArray()));
						
						if(updateList.Any(kv => kv.Key.URI != kv.Value.URI))
						{
							NotifyQueue.Enqueue(new NotifyInfo("my.B", NotifyInfo.OperationEnum.ChangeURI, updateList.Where(kv => kv.Key.URI != kv.Value.URI).Select(it => it.Value.URI).ToArray()));
						}
					}
					if(deleteArray.Length > 0)
						NotifyQueue.Enqueue(new NotifyInfo("my.B", NotifyInfo.OperationEnum.Delete, deleteArray.Select(it => it.URI).ToArray()));

					this.DataCache.Invalidate(updateList.Select(it => it.Key.URI).Union(deleteArray.Select(it => it.URI)));
				}
				else
				{
					if(insertArray.Length > 0)
						this.Notifications.Notify(new NotifyInfo("my.B", NotifyInfo.OperationEnum.Create, insertedURIs));
					if(updateList.Count > 0)
					{
						this.Notifications.Notify(new NotifyInfo("my.B", NotifyInfo.OperationEnum.Edit, updateList.Select(it => it.Key.URI).ToArray()));

						if(updateList.Any(kv => kv.Key.URI != kv.Value.URI))
						{
							this.Notifications.Notify(new NotifyInfo("my.B", NotifyInfo.OperationEnum.ChangeURI, updateList.Where(kv => kv.Key.URI != kv.Value.URI).Select(it => it.Value.URI).ToArray()));
						}
					}
					if(deleteArray.Length > 0)
						this.Notifications.Notify(new NotifyInfo("my.B", NotifyInfo.OperationEnum.Delete, deleteArray.Select(it => it.URI).ToArray()));
				}
				
				// Returns the inserted URIs in input order.
				return insertedURIs;
			}

			/// <summary>
			/// Builds a single SQL statement with four typed B_entity arrays: inserts, originals,
			/// new values and deletes. Originals and new values come from the same list, so
			/// position i in one array pairs with position i in the other.
			/// </summary>
			void _InternalDoPersist(Domain.LinkedEntity[] insertedData, List<KeyValuePair<Domain.LinkedEntity, Domain.LinkedEntity>> updatedData, Domain.LinkedEntity[] deletedData)
			{




				using(var stream = ChunkedMemoryStream.Create())
				{
					var writer = stream.GetWriter();
					writer.Write(@"SELECT ""my"".""persist_B""(");
					PostgresTypedArray.ToArray<Domain.LinkedEntity>(writer, insertedData, _DatabaseCommon.Factorymy_B.BConverter.CreateTupleFrom);
					writer.Write(@"::""my"".""B_entity""[],");
					PostgresTypedArray.ToArray<Domain.LinkedEntity>(writer, updatedData.Select(it => it.Key), _DatabaseCommon.Factorymy_B.BConverter.CreateTupleFrom);
					writer.Write(@"::""my"".""B_entity""[],");
					PostgresTypedArray.ToArray<Domain.LinkedEntity>(writer, updatedData.Select(it => it.Value), _DatabaseCommon.Factorymy_B.BConverter.CreateTupleFrom);
					writer.Write(@"::""my"".""B_entity""[],");
					PostgresTypedArray.ToArray<Domain.LinkedEntity>(writer, deletedData, _DatabaseCommon.Factorymy_B.BConverter.CreateTupleFrom);
					writer.Write(@"::""my"".""B_entity""[]");
					writer.Write(@")");
					writer.Flush();
					// The position is reset so the command reads the SQL from the start of the
					// stream.
					stream.Position = 0;

					var command = new NpgsqlCommand(stream);
					DatabaseQuery.Execute(command);
				}
				
			}

			#region DataModification API
			/// <summary>
			/// A count of 0 gives an empty array, and Persist returns at once. initialize runs
			/// before Persist, so it can set fields, but the ID and URIs are assigned by Persist.
			/// </summary>
			Domain.LinkedEntity[] IAggregateRootRepository<Domain.LinkedEntity>.Create(int count, Action<Domain.LinkedEntity[]> initialize)
			{
				if(count < 0)
				{
					throw new ArgumentException("count must be positive: Provided value "+count);
				}
				
				var newRec = new Domain.LinkedEntity[count];
				for(var i = 0; i < count; ++i)
				{
					newRec[i] = new Domain.LinkedEntity();
				}
				
				if(initialize != null)
				{
					initialize(newRec);
				}
				
				Persist(newRec, null, null);

				return newRec;
			}

			Domain.LinkedEntity[] IAggregateRootRepository<Domain.LinkedEntity>.Update(string[] uris, Action<Domain.LinkedEntity[]> change)
			{

				var records = this.Find(uris);
				// Throws when any URI is not found, and also when the input repeats a URI, because
				// Find returns one record per matching row.
				if(records.Length != uris.Length) throw new ArgumentException("Can't find my.B with uri: " + String.Join(", ", uris));

				if(change != null)
				{
					// Clones are taken before change runs, so each changed record can be paired
					// with its original by URI. If change is null, the records are returned
					// without being written.
					var originals = records.Select(it => it.Clone()).ToDictionary(it => it.URI);

					change(records);
					
					Persist(null, records.Select(it => new KeyValuePair<Domain.LinkedEntity, Domain.LinkedEntity>(originals[it.URI], it)).ToList(), null);
				}
				
				return records;
			}

			void IAggregateRootRepository<Domain.LinkedEntity>.Delete(string[] uris)
			{
				var records = this.Find(uris);
				// Every URI must exist, and the input must have no duplicates; otherwise nothing
				// is deleted.
				if(records.Length != uris.Length) throw new ArgumentException("Can't find my.B with uri: " + String.Join(", ", uris));
				
				Persist(null, null, records);
			}
			#endregion
			

			#region IQueryableRepository<LinkedEntity> Members

			/// <summary>
			/// The explicit interface members forward to the public methods.
			/// </summary>
			IQueryable<Domain.LinkedEntity> IQueryableRepository<Domain.LinkedEntity>.Query<TCondition>(ISpecification<TCondition> specification)
			{
				return Query<TCondition>(specification);
			}

			Domain.LinkedEntity[] IQueryableRepository<Domain.LinkedEntity>.Search<TCondition>(ISpecification<TCondition> specification, int? limit, int? offset)
			{
				return Search<TCondition>(specification, limit, offset);
			}

			#endregion


			#region IRepository<LinkedEntity> Members
			Domain.LinkedEntity[] IRepository<Domain.LinkedEntity>.Find(IEnumerable<string> uris)
			{
				return Find(uris);
			}

			#endregion
	}
}
