/*
 * Models an entity with a URI set to a new GUID string on construction and an int ID that a field
 * initializer takes from NumberCounter<EntityA>.GetNextTempInt(). Equality goes through the URI:
 * the IEntity comparison checks only URI, and the typed Equals also requires matching ID. Clone
 * copies both values, and __OriginalValue holds a snapshot that change tracking hands back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using NGS.DomainPatterns;
using System.Linq.Expressions;
using NGS.DatabasePersistence.Postgres.Converters;
using System.Collections;
using System.Linq;
namespace Domain {
	[Serializable]
	[DataContract(Namespace = "")]
	public class EntityA : ICloneable, IEntity, IEquatable<EntityA>, ICacheable, IAggregateRoot, IChangeTracking<EntityA> {
		[DataMember]
		public string URI { get ; internal set; }
		[DataMember(EmitDefaultValue = false, Name = "ID")]
		internal int _ID = NumberCounter<EntityA>.GetNextTempInt();
		public EntityA() {
			URI = Guid.NewGuid().ToString();
		}
		public int ID{ get { return _ID; } internal set { _ID =value; } }
		public override string ToString() {
			return base.ToString();
		}
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context) {
			var locator = context.Context as IServiceLocator;
			if (locator == null) return;
		}
		internal long _InternalGetSizeApproximation() {
			return 5; // IDs = 4, isnull_flagBITSIZEMASK = 1
		}
		internal void __InternalPrepareInsert() {
		}
		internal void __InternalPrepareUpdate() {
		}
		internal void __InternalPrepareDelete() {
		}
		object ICloneable.Clone() {
			return Clone();
		}
		internal void __ReapplyReferences() {
		}
		bool IEquatable<IEntity>.Equals(IEntity obj) {
			var item = obj as EntityA;
			// This interface equality compares the URI, as the hash code does.
			return item != null && item.URI == URI;
		}
		public override int GetHashCode() {
			// Falls back to the object hash only when URI was set to null through the internal
			// setter.
			return URI != null ? URI.GetHashCode() : base.GetHashCode();
		}
		public EntityA Clone() {
			return new EntityA{
				URI	= URI,
				ID	= ID};
		}
		public bool Equals(EntityA other) {
			// A null other fails the interface check first, so other.URI is never dereferenced.
			return (this as IEquatable<IEntity>).Equals(other) && other.URI == URI && other.ID == ID ;
		}
		Dictionary<Type, IEnumerable<string>> ICacheable.GetRelationships() {
			var items = new List<KeyValuePair<Type, string>>{};
			// The list is empty, so this always yields an empty dictionary.
			return items.GroupBy(it => it.Key).ToDictionary(it => it.Key, it => it.Select(e => e.Value));
		}
		internal EntityA __OriginalValue;
		EntityA IChangeTracking<EntityA>.GetOriginalValue() {
			return __OriginalValue;
		}
	}
}
