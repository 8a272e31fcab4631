/*
 * Defines two serializable domain aggregate types: LinkedEntity, which holds six required
 * references to DomainEntity objects, and SimpleEntity, which holds only an identity. Each
 * reference is kept three ways: a URI string and an int ID, which are data members, and an object
 * field, which is not. The reference getters fetch the object through a lazily resolved data cache
 * when the held object is missing or its URI no longer matches. OnDeserialized creates those lazy
 * caches, but only when the streaming context carries a service locator. Equality and hashing key
 * on URI, and GetRelationships reports every referenced URI grouped by type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Linq.Expressions;
using NGS.Common;
using System.ComponentModel;
using Common = NGS.Common;
using DP = NGS.DomainPatterns;

#pragma warning disable 1591

namespace Domain
{
	/// <summary>
	/// Aggregate root whose six DomainEntity references each pair a serialized URI and ID with an
	/// object field. The getter keeps the object field consistent with the URI, and the setter
	/// keeps the URI and ID consistent with the object.
	/// </summary>
	[DataContract(Namespace = "")]
    [Serializable]
    public class LinkedEntity : 
		ICloneable, 
		DP.ICacheable, 
		DP.IAggregateRoot,
		DP.IChangeTracking<LinkedEntity>
	{
		#region URI
		/// <summary>
		/// Backing field for URI, which both equality overloads and GetHashCode depend on.
		/// </summary>
		string uRI;
        [DataMemberAttribute]
        public string URI {
            get { return uRI;}
            // Internal, so outside the assembly the URI comes only from the constructor or from
            // deserialization.
            internal set { uRI = value; }
        }
		#endregion

		#region ID
		/// <summary>
		/// With EmitDefaultValue=false, an ID of 0 is left out of the serialized output.
		/// </summary>
		[DataMemberAttribute(EmitDefaultValue = false, Name = "ID")]
		internal int _ID = DP.NumberCounter<LinkedEntity>.GetNextTempInt();
		public int ID {
			get { return _ID; }
			internal  set { _ID = value; }
		}
		#endregion

		public LinkedEntity ()
		{
			// Gives every new instance a distinct GUID string, so URI-based equality and hashing
			// work before any save.
			URI = Guid.NewGuid().ToString();
		}

		#region __Data
		/// <summary>
		/// Stays null until OnDeserialized assigns it; while null, the Target getter cannot fetch
		/// and returns whatever TargetStore holds.
		/// </summary>
		internal Lazy<DP.IDataCache<DomainEntity>> __DataCached;
		/// <summary>
		/// Written only by the Target setter, Clone and deserialization; the private dURI setter
		/// exists for the serializer.
		/// </summary>
		internal string _dURI;
        [DataMemberAttribute]
        public string dURI {
            get {return _dURI;}
            private set { _dURI = value;}
        }
		// Armazena a cópia do objeto que na verdade guarda os dados da referencia do objeto
		internal DomainEntity TargetStore;
        /// <summary>
        /// Reads the reference through the URI, so the held object is replaced whenever it
        /// disagrees with _dURI.
        /// </summary>
        public DomainEntity Target {
            get
            {
            	// Because && binds tighter than ||, this fetches when the held object's URI
            	// differs from _dURI, or when no object is held but a URI is. For example, right
            	// after deserialization TargetStore is null and _dURI is set, so the first read
            	// fetches.
            	if (TargetStore != null && TargetStore.URI != _dURI || (TargetStore == null && _dURI != null))
				{
					if(__DataCached != null)
					{
                    	// Resolving the Lazy here is what first asks the service locator for the
                    	// cache.
                    	TargetStore = DP.RepositoryHelper.Find<DomainEntity>(__DataCached.Value, _dURI);
					}
				}
                // A null URI means there is no reference, so any held object is dropped and null
                // is returned.
                if (_dURI == null && TargetStore != null)
				{
	                TargetStore = null;
				}
                return TargetStore;
            }
            set
            {
                // Rejecting null here keeps _dURI non-null whenever the setter is used, which
                // matches the null check in OnDeserialized.
                if (value == null)
                    throw new ArgumentNullException("Property Target can't be null");
                TargetStore = value;
                // The URI is taken from the assigned object, so the next getter call finds them
                // equal and does not fetch.
                _dURI = (value != null ? value.URI : null);

					if(value == null)
						throw new ArgumentException("Property TargetId doesn't allow null values");
                    // Copies the object's ID into TargetId, writing only when the two differ.
                    if (TargetId != value.ID)
                        TargetId = value.ID;
			}
        }
		#endregion
		/// <summary>
		/// Serialized under the name dID; an ID of 0 is omitted.
		/// </summary>
		[DataMemberAttribute(EmitDefaultValue = false, Name = "dID")]
		internal int TargetIdStore;
        public int TargetId {
            get {return TargetIdStore;}
            internal set {TargetIdStore = value;}
        }

		#region __Data
		/// <summary>
		/// Target1 repeats the Target scheme with its own cache, URI, held object and ID,
		/// serialized as d1URI and d1ID.
		/// </summary>
		internal Lazy<DP.IDataCache<DomainEntity>> __DataCached1;
		internal string _d1URI;
        [DataMemberAttribute]
        public string d1URI {
            get {return _d1URI;}
            private set { _d1URI = value;}
        }
		// Armazena a cópia do objeto que na verdade guarda os dados da referencia do objeto
		internal DomainEntity Target1Store;
        public DomainEntity Target1 {
            get
            {
            	// Same fetch rule as Target: a URI mismatch, or no object held while d1URI is set.
            	if (Target1Store != null && Target1Store.URI != _d1URI || (Target1Store == null && _d1URI != null))
				{
					if(__DataCached1 != null)
					{
                    	Target1Store = DP.RepositoryHelper.Find<DomainEntity>(__DataCached1.Value, _d1URI);
					}
				}
                if (_d1URI == null && Target1Store != null)
				{
	                Target1Store = null;
				}
                return Target1Store;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("Property Target1 can't be null");
                Target1Store = value;
                _d1URI = (value != null ? value.URI : null);

					if(value == null)
						throw new ArgumentException("Property Target1Id doesn't allow null values");
                    if (Target1Id != value.ID)
                        Target1Id = value.ID;
			}
        }
		#endregion
		[DataMemberAttribute(EmitDefaultValue = false, Name = "d1ID")]
		internal int Target1IdStore;
        public int Target1Id {
            get {return Target1IdStore;}
            internal set {Target1IdStore = value;}
        }

		#region __Data
		/// <summary>
		/// Target2 uses the same scheme, serialized as d2URI and d2ID.
		/// </summary>
		internal Lazy<DP.IDataCache<DomainEntity>> __DataCached2;
		internal string _d2URI;
        [DataMemberAttribute]
        public string d2URI {
            get {return _d2URI;}
            private set { _d2URI = value;}
        }
		// Armazena a cópia do objeto que na verdade guarda os dados da referencia do objeto
		internal DomainEntity Target2Store;
        public DomainEntity Target2 {
            get
            {
            	if (Target2Store != null && Target2Store.URI != _d2URI || (Target2Store == null && _d2URI != null))
				{
					if(__DataCached2 != null)
					{
                    	Target2Store = DP.RepositoryHelper.Find<DomainEntity>(__DataCached2.Value, _d2URI);
					}
				}
                if (_d2URI == null && Target2Store != null)
				{
	                Target2Store = null;
				}
                return Target2Store;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("Property Target2 can't be null");
                Target2Store = value;
                _d2URI = (value != null ? value.URI : null);

					if(value == null)
						throw new ArgumentException("Property Target2Id doesn't allow null values");
                    if (Target2Id != value.ID)
                        Target2Id = value.ID;
			}
        }
		#endregion
		[DataMemberAttribute(EmitDefaultValue = false, Name = "d2ID")]
		internal int Target2IdStore;
        public int Target2Id {
            get {return Target2IdStore;}
            internal set {Target2IdStore = value;}
        }

		#region __Data
		/// <summary>
		/// Target22 uses the same scheme, serialized as d22URI and d22ID.
		/// </summary>
		internal Lazy<DP.IDataCache<DomainEntity>> __DataCached22;
		internal string _d22URI;
        [DataMemberAttribute]
        public string d22URI {
            get {return _d22URI;}
            private set { _d22URI = value;}
        }
		// Armazena a cópia do objeto que na verdade guarda os dados da referencia do objeto
		internal DomainEntity Target22Store;
        public DomainEntity Target22 {
            get
            {
            	if (Target22Store != null && Target22Store.URI != _d22URI || (Target22Store == null && _d22URI != null))
				{
					if(__DataCached22 != null)
					{
                    	Target22Store = DP.RepositoryHelper.Find<DomainEntity>(__DataCached22.Value, _d22URI);
					}
				}
                if (_d22URI == null && Target22Store != null)
				{
	                Target22Store = null;
				}
                return Target22Store;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("Property Target22 can't be null");
                Target22Store = value;
                _d22URI = (value != null ? value.URI : null);

					if(value == null)
						throw new ArgumentException("Property Target22Id doesn't allow null values");
                    if (Target22Id != value.ID)
                        Target22Id = value.ID;
			}
        }
		#endregion
		[DataMemberAttribute(EmitDefaultValue = false, Name = "d22ID")]
		internal int Target22IdStore;
        public int Target22Id {
            get {return Target22IdStore;}
            internal set {Target22IdStore = value;}
        }

		#region __Data
		/// <summary>
		/// Target233 uses the same scheme, serialized as d233URI and d233ID.
		/// </summary>
		internal Lazy<DP.IDataCache<DomainEntity>> __DataCached233;
		internal string _d233URI;
        [DataMemberAttribute]
        public string d233URI {
            get {return _d233URI;}
            private set { _d233URI = value;}
        }
		// Armazena a cópia do objeto que na verdade guarda os dados da referencia do objeto
		internal DomainEntity Target233Store;
        public DomainEntity Target233 {
            get
            {
            	if (Target233Store != null && Target233Store.URI != _d233URI || (Target233Store == null && _d233URI != null))
				{
					if(__DataCached233 != null)
					{
                    	Target233Store = DP.RepositoryHelper.Find<DomainEntity>(__DataCached233.Value, _d233URI);
					}
				}
                if (_d233URI == null && Target233Store != null)
				{
	                Target233Store = null;
				}
                return Target233Store;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("Property Target233 can't be null");
                Target233Store = value;
                _d233URI = (value != null ? value.URI : null);

					if(value == null)
						throw new ArgumentException("Property Target233Id doesn't allow null values");
                    if (Target233Id != value.ID)
                        Target233Id = value.ID;
			}
        }
		#endregion
		[DataMemberAttribute(EmitDefaultValue = false, Name = "d233ID")]
		internal int Target233IdStore;
        public int Target233Id {
            get {return Target233IdStore;}
            internal set {Target233IdStore = value;}
        }

		#region __Data
		/// <summary>
		/// Target3 uses the same scheme, serialized as d3URI and d3ID.
		/// </summary>
		internal Lazy<DP.IDataCache<DomainEntity>> __DataCached3;
		internal string _d3URI;
        [DataMemberAttribute]
        public string d3URI {
            get {return _d3URI;}
            private set { _d3URI = value;}
        }
		// Armazena a cópia do objeto que na verdade guarda os dados da referencia do objeto
		internal DomainEntity Target3Store;
        public DomainEntity Target3 {
            get
            {
            	if (Target3Store != null && Target3Store.URI != _d3URI || (Target3Store == null && _d3URI != null))
				{
					if(__DataCached3 != null)
					{
                    	Target3Store = DP.RepositoryHelper.Find<DomainEntity>(__DataCached3.Value, _d3URI);
					}
				}
                if (_d3URI == null && Target3Store != null)
				{
	                Target3Store = null;
				}
                return Target3Store;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("Property Target3 can't be null");
                Target3Store = value;
                _d3URI = (value != null ? value.URI : null);

					if(value == null)
						throw new ArgumentException("Property Target3Id doesn't allow null values");
                    if (Target3Id != value.ID)
                        Target3Id = value.ID;
			}
        }
		#endregion
		[DataMemberAttribute(EmitDefaultValue = false, Name = "d3ID")]
		internal int Target3IdStore;
        public int Target3Id {
            get {return Target3IdStore;}
            internal set {Target3IdStore = value;}
        }

		public override string ToString ()
		{
			// Returns Object's default text, which is the full type name.
			return base.ToString ();
		}

		/// <summary>
		/// Runs after the serializer fills the data members. The object fields are not data
		/// members, so each getter must fetch through a cache created here.
		/// </summary>
		[System.Runtime.Serialization.OnDeserializedAttribute]
		void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
		{
			var container = context.Context as DP.IServiceLocator;
			// Without a service locator in the context, no caches are created, and every reference
			// getter returns null after deserialization.
			if(container == null) return;

			// The URIs are checked in the order Target, Target1, Target2, Target22, Target233,
			// Target3. The first null one throws, and the caches after it stay unset.
			if(dURI == null)
				throw new ArgumentException("In entity Domain.LinkedEntity, property Target can't be null. dURI provided as null");
			// The lambda captures the container, so the cache is resolved only when a getter first
			// reads .Value.
			__DataCached = new Lazy<DP.IDataCache<DomainEntity>>(()=> DP.ServiceLocatorHelper.Resolve<DP.IDataCache<DomainEntity>>(container));
			if(d1URI == null)
				throw new ArgumentException("In entity Domain.LinkedEntity, property Target1 can't be null. d1URI provided as null");
			__DataCached1 = new Lazy<DP.IDataCache<DomainEntity>>(()=> DP.ServiceLocatorHelper.Resolve<DP.IDataCache<DomainEntity>>(container));
			if(d2URI == null)
				throw new ArgumentException("In entity Domain.LinkedEntity, property Target2 can't be null. d2URI provided as null");
			__DataCached2 = new Lazy<DP.IDataCache<DomainEntity>>(()=> DP.ServiceLocatorHelper.Resolve<DP.IDataCache<DomainEntity>>(container));
			if(d22URI == null)
				throw new ArgumentException("In entity Domain.LinkedEntity, property Target22 can't be null. d22URI provided as null");
			__DataCached22 = new Lazy<DP.IDataCache<DomainEntity>>(()=> DP.ServiceLocatorHelper.Resolve<DP.IDataCache<DomainEntity>>(container));
			if(d233URI == null)
				throw new ArgumentException("In entity Domain.LinkedEntity, property Target233 can't be null. d233URI provided as null");
			__DataCached233 = new Lazy<DP.IDataCache<DomainEntity>>(()=> DP.ServiceLocatorHelper.Resolve<DP.IDataCache<DomainEntity>>(container));
			if(d3URI == null)
				throw new ArgumentException("In entity Domain.LinkedEntity, property Target3 can't be null. d3URI provided as null");
			__DataCached3 = new Lazy<DP.IDataCache<DomainEntity>>(()=> DP.ServiceLocatorHelper.Resolve<DP.IDataCache<DomainEntity>>(container));
		}

		#region NEO generated
		internal long _InternalGetSizeApproximation()
		{
			// A fixed figure that does not change with string lengths or with the referenced
			// objects.
			return 65; // sizeof(this) aprox
		}
		
		/// <summary>
		/// The insert, update and delete preparation hooks do nothing for this type.
		/// </summary>
		internal void __InternalPrepareInsert ()
		{}

	    internal void __InternalPrepareUpdate()
	    {
		}

	    internal void __InternalPrepareDelete()
		{}


	    /// <summary>
	    /// The explicit ICloneable member returns the typed Clone as an object.
	    /// </summary>
	    object ICloneable.Clone ()
		{
			return Clone ();
		}

	    /// <summary>
	    /// Reads the Store fields directly instead of the getters, because a getter would replace
	    /// an object whose URI changed by fetching the old URI. For example, if TargetStore's URI
	    /// became "b" while dURI is "a", the setter sets dURI to "b" and TargetId to
	    /// TargetStore.ID.
	    /// </summary>
	    internal void __ReapplyReferences ()
	    {
			if(TargetStore != null && TargetStore.URI != dURI)
				Target = TargetStore;
			if(Target1Store != null && Target1Store.URI != d1URI)
				Target1 = Target1Store;
			if(Target2Store != null && Target2Store.URI != d2URI)
				Target2 = Target2Store;
			if(Target22Store != null && Target22Store.URI != d22URI)
				Target22 = Target22Store;
			if(Target233Store != null && Target233Store.URI != d233URI)
				Target233 = Target233Store;
			if(Target3Store != null && Target3Store.URI != d3URI)
				Target3 = Target3Store;

	    }

		#region IEquatable
	    /// <summary>
	    /// Entity equality is by URI, as GetHashCode is.
	    /// </summary>
	    bool IEquatable<DP.IEntity>.Equals (DP.IEntity obj)
		{
			// Any argument that is null or not a LinkedEntity gives false.
			var e = obj as LinkedEntity;
			return e != null && e.URI == URI;
		}
		#endregion

		#region Object
			public override int GetHashCode ()
			{
				// Falls back to the reference hash only when URI is null, which the constructor
				// prevents for new instances.
				return URI != null ? URI.GetHashCode () : base.GetHashCode ();
			}

			public LinkedEntity Clone ()
			{
				// The initializer runs after the constructor, so the copied URI replaces the new
				// GUID and the copied ID replaces the temporary number. The held objects are
				// shared, not copied. The caches and __OriginalValue are not set, so the clone's
				// getters return the copied objects without fetching.
				return new LinkedEntity {
					URI = URI,
					ID = ID,
					_dURI = _dURI,
					TargetStore = TargetStore,
	TargetId = TargetId, 
					_d1URI = _d1URI,
					Target1Store = Target1Store,
	Target1Id = Target1Id, 
					_d2URI = _d2URI,
					Target2Store = Target2Store,
	Target2Id = Target2Id, 
					_d22URI = _d22URI,
					Target22Store = Target22Store,
	Target22Id = Target22Id, 
					_d233URI = _d233URI,
					Target233Store = Target233Store,
	Target233Id = Target233Id, 
					_d3URI = _d3URI,
					Target3Store = Target3Store,
	Target3Id = Target3Id
};
			}
			/// <summary>
			/// The IEntity check runs first, so a null argument returns false before other.URI is
			/// read. Every URI and ID is then compared, but the held objects are not.
			/// </summary>
			public bool Equals (LinkedEntity other)
			{
				return 	
		((DP.IEntity)this).Equals (other) 
					&& other.URI == URI 
					&& other.ID == ID 
					&& _dURI == other._dURI 
					&& other.TargetId == TargetId 
					&& _d1URI == other._d1URI 
					&& other.Target1Id == Target1Id 
					&& _d2URI == other._d2URI 
					&& other.Target2Id == Target2Id 
					&& _d22URI == other._d22URI 
					&& other.Target22Id == Target22Id 
					&& _d233URI == other._d233URI 
					&& other.Target233Id == Target233Id 
					&& _d3URI == other._d3URI 
					&& other.Target3Id == Target3Id 
					&& true
				;
			}
		#endregion

		#region ICacheable implementation
		/// <summary>
		/// Each non-null reference URI becomes a pair keyed by typeof(DomainEntity), and the pairs
		/// are grouped by type. For example, with all six set, the result has one key holding six
		/// URIs, duplicates kept; with none set, it is an empty dictionary.
		/// </summary>
		Dictionary<Type, IEnumerable<String>> DP.ICacheable.GetRelationships()
		{
			var _Result = new List<KeyValuePair<Type, string>>();
			_Result.AddRange(new[] {this}.Select(it=>new {it_d = it._dURI}).Where(c=> c.it_d != null).Select(c=> new KeyValuePair<Type, string> ( typeof(DomainEntity), c.it_d)));
			_Result.AddRange(new[] {this}.Select(it=>new {it_d1 = it._d1URI}).Where(c=> c.it_d1 != null).Select(c=> new KeyValuePair<Type, string> ( typeof(DomainEntity), c.it_d1)));
			_Result.AddRange(new[] {this}.Select(it=>new {it_d2 = it._d2URI}).Where(c=> c.it_d2 != null).Select(c=> new KeyValuePair<Type, string> ( typeof(DomainEntity), c.it_d2)));
			_Result.AddRange(new[] {this}.Select(it=>new {it_d22 = it._d22URI}).Where(c=> c.it_d22 != null).Select(c=> new KeyValuePair<Type, string> ( typeof(DomainEntity), c.it_d22)));
			_Result.AddRange(new[] {this}.Select(it=>new {it_d233 = it._d233URI}).Where(c=> c.it_d233 != null).Select(c=> new KeyValuePair<Type, string> ( typeof(DomainEntity), c.it_d233)));
			_Result.AddRange(new[] {this}.Select(it=>new {it_d3 = it._d3URI}).Where(c=> c.it_d3 != null).Select(c=> new KeyValuePair<Type, string> ( typeof(DomainEntity), c.it_d3)));
			return _Result.GroupBy(it=> it.Key).ToDictionary(it=> it.Key, it=>it.Select(e=>e.Value));
		}	
		#endregion

		/// <summary>
		/// Null unless assigned elsewhere in the assembly; GetOriginalValue returns it unchanged.
		/// </summary>
		internal LinkedEntity __OriginalValue;

		LinkedEntity DP.IChangeTracking<LinkedEntity>.GetOriginalValue ()
		{
			return __OriginalValue;
		}

		#endregion
	}

	/// <summary>
	/// Uses the same identity, equality, cloning and change-tracking scheme as LinkedEntity, with
	/// no references.
	/// </summary>
	[DataContract(Namespace = "")]
    [Serializable]
    public class SimpleEntity : 
		ICloneable, 
		DP.ICacheable, 
		DP.IAggregateRoot,
		DP.IChangeTracking<SimpleEntity>
	{
		#region URI
		string uRI;
        [DataMemberAttribute]
        public string URI {
            get { return uRI;}
            internal set { uRI = value; }
        }
		#endregion

		#region ID
		[DataMemberAttribute(EmitDefaultValue = false, Name = "ID")]
		internal int _ID = DP.NumberCounter<SimpleEntity>.GetNextTempInt();
		public int ID {
			get { return _ID; }
			internal  set { _ID = value; }
		}
		#endregion

		public SimpleEntity ()
		{
			URI = Guid.NewGuid().ToString();
		}

		public override string ToString ()
		{
			return base.ToString ();
		}

		[System.Runtime.Serialization.OnDeserializedAttribute]
		void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
		{
			var container = context.Context as DP.IServiceLocator;
			// There are no references to wire, so the container check is the only work this method
			// does.
			if(container == null) return;

		}

		#region NEO generated
		internal long _InternalGetSizeApproximation()
		{
			// A fixed size estimate, like the one in LinkedEntity.
			return 5; // sizeof(this) aprox
		}
		
		internal void __InternalPrepareInsert ()
		{}

	    internal void __InternalPrepareUpdate()
	    {
		}

	    internal void __InternalPrepareDelete()
		{}


	    object ICloneable.Clone ()
		{
			return Clone ();
		}

	    /// <summary>
	    /// There are no references, so there is nothing to reapply.
	    /// </summary>
	    internal void __ReapplyReferences ()
	    {

	    }

		#region IEquatable
	    /// <summary>
	    /// Equality by URI, as the hash is, as in LinkedEntity.
	    /// </summary>
	    bool IEquatable<DP.IEntity>.Equals (DP.IEntity obj)
		{
			var e = obj as SimpleEntity;
			// Matches only another SimpleEntity with the same URI.
			return e != null && e.URI == URI;
		}
		#endregion

		#region Object
			public override int GetHashCode ()
			{
				return URI != null ? URI.GetHashCode () : base.GetHashCode ();
			}

			public SimpleEntity Clone ()
			{
				// Copies only URI and ID. The constructor's GUID and the counter's temporary ID
				// are overwritten, and __OriginalValue is not carried over.
				return new SimpleEntity {
					URI = URI,
					ID = ID
};
			}
			public bool Equals (SimpleEntity other)
			{
				// The URI and ID comparisons repeat the IEntity check, which already returns false
				// for null.
				return 	
		((DP.IEntity)this).Equals (other) 
					&& other.URI == URI 
					&& other.ID == ID 
					&& true
				;
			}
		#endregion

		#region ICacheable implementation
		Dictionary<Type, IEnumerable<String>> DP.ICacheable.GetRelationships()
		{
			var _Result = new List<KeyValuePair<Type, string>>();
			// Grouping an empty list always gives an empty dictionary.
			return _Result.GroupBy(it=> it.Key).ToDictionary(it=> it.Key, it=>it.Select(e=>e.Value));
		}	
		#endregion

		/// <summary>
		/// Returned as it is by GetOriginalValue; null unless assigned.
		/// </summary>
		internal SimpleEntity __OriginalValue;

		SimpleEntity DP.IChangeTracking<SimpleEntity>.GetOriginalValue ()
		{
			return __OriginalValue;
		}

		#endregion
	}
}

#pragma warning restore 1591
