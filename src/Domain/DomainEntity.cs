using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using NGS.DomainPatterns;
using DbPersistence = NGS.DatabasePersistence;
using Common = NGS.Common;
using System.Data.Common;
using NGS.Utility;
using NGS.DatabasePersistence;

namespace Domain
{
    #region Entity 'DomainEntity' definition


    [DataContract(Namespace ="")]
    [Serializable]
    public class DomainEntity
        //the class inherits from System.ICloneable interface
        : ICloneable
        //the class inherits from IIdentifiable interface - inherits properties related to identity - URI and ID
        ,IIdentifiable
        //the class inherits from IEntity interface - brings common properties
        ,IEntity
        ,IEquatable<DomainEntity>
        ,IEquatable<IEntity>
        //the class inherits from IAggregateRoot interface - brings common properties
        ,IAggregateRoot
        //the class supports ICacheable interface - brings common properties and methods related to caching
        , ICacheable
        //the class supports IDataSource interface - brings common properties used when trying to persist this object to physical storage of data
        ,IDataSource
        //the class supports IChangeTracking interface - brings common properties mainly related to change tracking functionality
        ,IChangeTracking<DomainEntity>
    {

        private string _URI;
        /// <summary>
        /// URI has an internal setter, so only this assembly or the serializer can change the
        /// identifier after construction.
        /// </summary>
        [DataMember]
        public string URI { 
            get {
                return _URI;
            }
            internal set
            {
                _URI = value;
            }
        }

        
        /// <summary>
        /// The field initializer draws a fresh temporary number for every constructed instance,
        /// including clones. EmitDefaultValue=false leaves a zero ID out of the serialized data,
        /// which names it "ID".
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name="ID")]
        internal int _ID = NumberCounter<DomainEntity>.GetNextTempInt();

        /// <summary>
        /// Contains the information about the original field values if model is generated to support IChangeTracking.
        /// </summary>
        internal DomainEntity __OriginalValue = null;

        #region Model constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        public DomainEntity()
        {
            //The properties are set to their default values
            this.URI =Guid.NewGuid().ToString();
        }
        #endregion
        
public int ID
{
            get{
                return _ID;
            }
            internal set{
                 _ID = value;
            }
}
        


        #region ToString property
        /// <summary>
        /// Not intended to use for displaying to a final user in the User Interface. This format exist so that a string summary is available especially when using a debugger to see the contents of this persisted object.
        /// </summary>
        /// <returns>ToString summary of the model.</returns>
        public override string ToString()
        {
            // This produces the default type name, not the field values.
            return base.ToString();
        }
        #endregion




        [OnDeserialized()]
        private void OnDeserialized(StreamingContext context)
        {
            // Both branches return, so deserialization does no extra work whatever the context
            // holds.
            if (context.Context is IServiceLocator == false)
            {
                return;
            }
        }
        /// <summary>
        /// Approximates size of this object in memory.
        /// </summary>
        /// <returns>Approximated size of this object in memory.</returns>
        internal long _InternalGetSizeApproximation()
        {
            // The size is a fixed estimate of 5 and does not depend on the field values.
            return 5;
        }
        internal void __InternalPrepareInsert()
        {
        }
        internal void __InternalPrepareUpdate()
        {

        }
        internal void __InternalPrepareDelete()
        {

        }

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        internal void __ReapplyReferences()
        {
        }
        bool IEquatable<IEntity>.Equals(IEntity obj)
        {
            // Comparison through IEntity uses the URI, as GetHashCode does.
            var asModel = obj as DomainEntity;
            if (asModel == null)
            {
                return false;
            }
            if (asModel.URI != this.URI)
            {
                return false;
            }
            return true;
        }
		/// <summary>
		/// The hash comes from URI only, and falls back to the reference hash when URI is null.
		/// </summary>
		public override int GetHashCode()
        {
            if (this.URI != null)
            {
                return this.URI.GetHashCode();
            }
            else
            {
                return base.GetHashCode();
            }
        }


        #region Clone(), Equals(DomainEntity other) methods

        /// <summary>
        /// Creates an exact copy of this model.
        /// </summary>
        /// <returns></returns>
        public DomainEntity Clone()
        {
            // The object initializer runs after the constructor, so the new GUID and temporary
            // number are overwritten by the copied values. Each clone still advances the counter
            // by one. __OriginalValue is not copied, so a clone has no original value.
            return new DomainEntity
            {
                URI = this.URI,
                ID = this.ID
            };
        }

        public bool Equals(DomainEntity other)
        {
            // This check returns false when other is null or is not a DomainEntity, so other can
            // be dereferenced safely below.
            bool baseIsEqual = ((IEquatable<IEntity>)this).Equals(other);
            if (baseIsEqual == false)
            {
                return false;
            }
            if (other.URI != this.URI)
            {
                return false;
            }
            if (other.ID != this.ID)
            {
                return false;
            }

            return true;
        }
        #endregion
        Dictionary<Type, IEnumerable<string>> ICacheable.GetRelationships()
        {
            List<KeyValuePair<Type, string>> dependentReferences
                = new List<KeyValuePair<Type, string>>
                {
                };
            // The list is empty, so this always yields an empty dictionary and the entity reports
            // no cache dependencies.
            return dependentReferences.GroupBy(it => it.Key).ToDictionary(it => it.Key, it => it.Select(e => e.Value));
        }

        /// <summary>
        /// Returns null unless __OriginalValue has been assigned elsewhere in the assembly.
        /// </summary>
        DomainEntity IChangeTracking<DomainEntity>.GetOriginalValue()
        {
            return this.__OriginalValue;
        }
    }
    #endregion

}
