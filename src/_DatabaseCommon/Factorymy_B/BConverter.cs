/*
 * Converts my.B records between PostgreSQL composite-record text and Domain.LinkedEntity objects,
 * and turns entities back into PostgresTuple records for writing. InitializeProperties must run
 * first: it reads a column catalogue table, sizes two delegate arrays and records each property's
 * zero-based column slot, once for the entity type my.B_entity and once for the instance type
 * '-ngs_B_type-'. CreateInstance and the CreateFromRecord pair then walk a TextReader through
 * those delegates in column order, nesting deeper with a doubling context. CreateTupleFrom and
 * CreateExtendedTupleFrom go the other way, placing each property value at its recorded slot. All
 * of this state is static, so one initialization serves every converter instance.
 */
using System;
using System.Collections.Generic;
using NGS.DomainPatterns;
using NGS.DatabasePersistence.Postgres.Converters;
using ValueTuple = NGS.DatabasePersistence.Postgres.Converters.ValueTuple;
using System.Data;
using System.IO;

namespace _DatabaseCommon.Factorymy_B
{
    #region Converters

    /// <summary>
    /// Implements IPostgresTypeConverter for Domain.LinkedEntity. The instance members only forward
    /// to the static helpers, so every converter object shares the column layout set up by
    /// InitializeProperties.
    /// </summary>
    internal class BConverter : IPostgresTypeConverter
    {
        //Total properties in this type, including fields. This doesn't include parent or derived class properties
        private static int ColumnCount;
        /// <summary>
        /// Number of columns found for the instance type '-ngs_B_type-'. It sizes
        /// ReaderExtendedConfiguration and the array built by CreateExtendedTupleFrom, and it can
        /// differ from ColumnCount because the two types are counted separately.
        /// </summary>
        private static int ExtendedColumnCount;

        /// <summary>
        /// One reader step per column of my.B_entity, in column order. Slots with no matching
        /// property keep a step that hands the value to StringConverter.Skip, so extra database
        /// columns are consumed without being stored.
        /// </summary>
        private static Action<Domain.LinkedEntity, TextReader, int, IServiceLocator>[] ReaderConfiguration;
        /// <summary>
        /// Same as ReaderConfiguration, but laid out for the '-ngs_B_type-' columns and used only
        /// by CreateFromExtendedRecord.
        /// </summary>
        private static Action<Domain.LinkedEntity, TextReader, int, IServiceLocator>[] ReaderExtendedConfiguration;

		// All indexes must start at zero. Since properties might not in their exact order in the database,
		// we need to update the indexes the get the correct position for the tuple created from GetRecordAsArray
		// and ReadValue

        private static int Property_URI_Index = 0;
        /// <summary>
        /// Each property has two slots: Property_*_Index for my.B_entity and
        /// ExtendedProperty_*_Index for '-ngs_B_type-'. They are kept separate because the same
        /// property can sit at a different column position in each type.
        /// </summary>
        private static int ExtendedProperty_URI_Index = 0;

        private static int Property_ID_Index = 0;
        private static int ExtendedProperty_ID_Index = 0;

        private static int Property_dURI_Index = 0;
        private static int ExtendedProperty_dURI_Index = 0;

        private static int Property_dID_Index = 0;
        private static int ExtendedProperty_dID_Index = 0;

        private static int Property_d1URI_Index = 0;
        private static int ExtendedProperty_d1URI_Index = 0;

        private static int Property_d1ID_Index = 0;
        private static int ExtendedProperty_d1ID_Index = 0;

        private static int Property_d2URI_Index = 0;
        private static int ExtendedProperty_d2URI_Index = 0;

        private static int Property_d2ID_Index = 0;
        private static int ExtendedProperty_d2ID_Index = 0;

        private static int Property_d22URI_Index = 0;
        private static int ExtendedProperty_d22URI_Index = 0;

        private static int Property_d22ID_Index = 0;
        private static int ExtendedProperty_d22ID_Index = 0;

        private static int Property_d233URI_Index = 0;
        private static int ExtendedProperty_d233URI_Index = 0;

        private static int Property_d233ID_Index = 0;
        private static int ExtendedProperty_d233ID_Index = 0;

        private static int Property_d3URI_Index = 0;
        private static int ExtendedProperty_d3URI_Index = 0;

        private static int Property_d3ID_Index = 0;
        private static int ExtendedProperty_d3ID_Index = 0;

        /// <summary>
        /// Holds no state; everything the converter needs lives in the static fields that
        /// InitializeProperties fills.
        /// </summary>
        public BConverter()
        {
        }

        #region IPostgresTypeConverter

        /// <summary>
        /// Builds an entity from one top-level record value, parsed at context 0. Null input
        /// returns null. Otherwise the three-argument CreateFromRecord consumes the first character
        /// and returns null when that character is ',' or ')'.
        /// </summary>
        public object CreateInstance(object value, IServiceLocator locator)
        {
            if (value == null)
                return null;
            
            TextReader textReader = value as TextReader;
            
            // Anything that is not a TextReader is wrapped in a StringReader, over the string
            // itself or, for any other type, over its ToString() text.
            if (!(value is TextReader))
                textReader = new StringReader(value as string ?? value.ToString());
            
            // The using block disposes the reader when parsing ends. This includes a TextReader
            // passed in by the caller, so the caller cannot keep reading from it afterwards.
            using (TextReader reader = textReader)
                return CreateFromRecord(reader, 0, locator);
        }

        public PostgresTuple ToTuple(object instance)
        {
            // The as cast turns any object that is not a Domain.LinkedEntity into null, and
            // CreateTupleFrom then returns null instead of throwing.
            return CreateTupleFrom(instance as Domain.LinkedEntity);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds the record for the instance type '-ngs_B_type-'. Each property is written into
        /// the slot InitializeProperties found for it, so the tuple follows the database column
        /// order rather than the order of these assignments. Any slot with no mapped property stays
        /// null in the array.
        /// </summary>
        public static RecordTuple CreateExtendedTupleFrom(Domain.LinkedEntity item)
        {
            if (item == null)
                return null;
            
            // Sized from ExtendedColumnCount, so InitializeProperties must have run first. Before
            // that the count is 0, and the first indexed write below throws
            // IndexOutOfRangeException.
            PostgresTuple[] tuples = new PostgresTuple[ExtendedColumnCount];
            
            // String properties are wrapped directly in ValueTuple, while integers go through
            // Utility.IntegerToTuple.
            tuples[ExtendedProperty_URI_Index] = new ValueTuple(item.URI);
            tuples[ExtendedProperty_ID_Index] = Utility.IntegerToTuple(item.ID);
            tuples[ExtendedProperty_dURI_Index] = new ValueTuple(item.dURI);
            // Each ID column is written from the public Target*Id value, while the readers
            // installed in InitializeProperties fill the matching Target*IdStore member instead.
            tuples[ExtendedProperty_dID_Index] = Utility.IntegerToTuple(item.TargetId);
            tuples[ExtendedProperty_d1URI_Index] = new ValueTuple(item.d1URI);
            tuples[ExtendedProperty_d1ID_Index] = Utility.IntegerToTuple(item.Target1Id);
            tuples[ExtendedProperty_d2URI_Index] = new ValueTuple(item.d2URI);
            tuples[ExtendedProperty_d2ID_Index] = Utility.IntegerToTuple(item.Target2Id);
            tuples[ExtendedProperty_d22URI_Index] = new ValueTuple(item.d22URI);
            tuples[ExtendedProperty_d22ID_Index] = Utility.IntegerToTuple(item.Target22Id);
            tuples[ExtendedProperty_d233URI_Index] = new ValueTuple(item.d233URI);
            tuples[ExtendedProperty_d233ID_Index] = Utility.IntegerToTuple(item.Target233Id);
            tuples[ExtendedProperty_d3URI_Index] = new ValueTuple(item.d3URI);
            tuples[ExtendedProperty_d3ID_Index] = Utility.IntegerToTuple(item.Target3Id);
            
            return new RecordTuple(tuples);
        }

        /// <summary>
        /// Builds the record for the entity type my.B_entity in the same way as
        /// CreateExtendedTupleFrom, but using ColumnCount and the Property_*_Index slots. For
        /// example, if the catalogue gives URI a column_index of 1 and ID a column_index of 2, URI
        /// lands in tuples[0] and ID in tuples[1].
        /// </summary>
        public static RecordTuple CreateTupleFrom(Domain.LinkedEntity item)
        {
            if (item == null)
                return null;

            // ColumnCount is 0 until InitializeProperties runs, and a zero-length array makes the
            // first indexed write throw.
            PostgresTuple[] tuples = new PostgresTuple[ColumnCount];

            tuples[Property_URI_Index] = new ValueTuple(item.URI);
            tuples[Property_ID_Index] = Utility.IntegerToTuple(item.ID);
            tuples[Property_dURI_Index] = new ValueTuple(item.dURI);
            tuples[Property_dID_Index] = Utility.IntegerToTuple(item.TargetId);
            tuples[Property_d1URI_Index] = new ValueTuple(item.d1URI);
            tuples[Property_d1ID_Index] = Utility.IntegerToTuple(item.Target1Id);
            tuples[Property_d2URI_Index] = new ValueTuple(item.d2URI);
            tuples[Property_d2ID_Index] = Utility.IntegerToTuple(item.Target2Id);
            tuples[Property_d22URI_Index] = new ValueTuple(item.d22URI);
            tuples[Property_d22ID_Index] = Utility.IntegerToTuple(item.Target22Id);
            tuples[Property_d233URI_Index] = new ValueTuple(item.d233URI);
            tuples[Property_d233ID_Index] = Utility.IntegerToTuple(item.Target233Id);
            tuples[Property_d3URI_Index] = new ValueTuple(item.d3URI);
            tuples[Property_d3ID_Index] = Utility.IntegerToTuple(item.Target3Id);

            return new RecordTuple(tuples);
        }

        /// <summary>
        /// Reads the layout of both composite types from columnsInfo. The table must have
        /// type_schema and type_name columns for the Select filters and a column_index column
        /// holding Int16 values. It also needs a primary key of schema, type name and column name,
        /// because Rows.Find looks rows up by those three strings. Every reader slot is first
        /// filled with a skip step, then the slot of each known property is overwritten. A
        /// ConfigurationException is thrown when an expected column is missing from either type.
        /// This must run before any parsing or tuple building.
        /// </summary>
        static internal void InitializeProperties(DataTable columnsInfo)
        {
            DataRow drProp = null;

			//Get all columns of the aggregate root's entity type in the database
            ColumnCount = columnsInfo.Select("type_schema = 'my' AND type_name = 'B_entity'").Length;

		    // Get all columns of the aggregate root's instance type in the database
            ExtendedColumnCount = columnsInfo.Select("type_schema = 'my' AND type_name = '-ngs_B_type-'").Length;
		 
		    // Both arrays get at least one slot even when a type reports no columns, so the
		    // zero-column case below has somewhere to put its single step.
		    ReaderConfiguration = new Action<Domain.LinkedEntity, TextReader, int, IServiceLocator>[ColumnCount > 0 ? ColumnCount : 1];
            ReaderExtendedConfiguration = new Action<Domain.LinkedEntity, TextReader, int, IServiceLocator>[ExtendedColumnCount > 0 ? ExtendedColumnCount : 1];

            //Build the trivial case for the lambda that populates property values from the database.
            for (int i = 0; i < ColumnCount; i++)
            {
                // Default step for every column: pass the current context to StringConverter.Skip,
                // so a column without a property still moves the reader past its value.
                ReaderConfiguration[i] = 
                    (Domain.LinkedEntity agg, TextReader tr, int c, IServiceLocator sl) => StringConverter.Skip(tr, c);
            }

            //Handle the case of no properties in the new DSL code
            if (ColumnCount != ReaderConfiguration.Length)
            {
                // Reached only when ColumnCount is 0 and the array was given one slot. The step
                // then consumes a single character instead of a column value.
                ReaderConfiguration[0] = (Domain.LinkedEntity agg, TextReader tr, int c, IServiceLocator sl) => tr.Read(); 
            }

            //Build the trivial case for the lambda that populates property values from the database.
            for (int i = 0; i < ExtendedColumnCount; i++)
            {
                // Mirrors the two steps above for the instance type: skip steps first, then a
                // one-character step when no columns were found.
                ReaderExtendedConfiguration[i] = 
                    (Domain.LinkedEntity agg, TextReader tr, int c, IServiceLocator sl) => StringConverter.Skip(tr, c);
            }

            //Handle the case of no properties in the new DSL code
            if (ExtendedColumnCount != ReaderExtendedConfiguration.Length)
            {
                ReaderExtendedConfiguration[0] = (Domain.LinkedEntity agg, TextReader tr, int c, IServiceLocator sl) => tr.Read(); 
            }

		    //Find the index of each database column related with its respective DSL property.

            //URI

            #region Property URI

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "URI"});
            // Rows.Find matches the three key values against the table's primary key. A null
            // result means the database type lacks this column, and initialization stops with an
            // exception rather than leaving the property unmapped.
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column URI in type my.B_entity. Check if database is out of sync with code");

            // column_index is one-based, so subtracting 1 gives the array slot: a column_index of
            // 3 puts URI in slot 2. The value is unboxed as short, so a column_index stored as any
            // other numeric type throws InvalidCastException.
            Property_URI_Index = ((short)drProp["column_index"]) - 1;
            // The instance type is looked up separately because its column order can differ from
            // my.B_entity.
            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "URI"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column URI in type my.B. Check if database is out of sync with code");

            ExtendedProperty_URI_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate the property URI for CreateFromRecord from the agg root entity and its respective instance type

            ReaderConfiguration[Property_URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.URI = StringConverter.Parse(reader, context);

            // Both reader arrays get a step that parses the URI text with the current context and
            // stores it on the entity. Writing to a slot replaces its default skip step, and if
            // two properties report the same column_index, the later region overwrites the earlier
            // step.
            ReaderExtendedConfiguration[ExtendedProperty_URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.URI = StringConverter.Parse(reader, context);

            #endregion

            //ID

            #region Property ID

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "ID"});
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column ID in type my.B_entity. Check if database is out of sync with code");

            // ID values are parsed with Utility.ParseInt and stored in _ID, while both tuple
            // writers read them back from ID.
            Property_ID_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate property ID for CreateFromRecord
            
            ReaderConfiguration[Property_ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._ID = Utility.ParseInt(reader, context);

            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "ID"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column ID in type my.B. Check if database is out of sync with code");

            ExtendedProperty_ID_Index = ((short)drProp["column_index"]) - 1;
            
            ReaderExtendedConfiguration[ExtendedProperty_ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._ID = Utility.ParseInt(reader, context);

            #endregion

            //dURI

            #region Property dURI

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "dURI"});
            // The remaining regions repeat one pattern for each reference: a URI text column
            // stored in its underscored member (such as _dURI), and an ID integer column stored in
            // the matching Target*IdStore member. Each column is looked up in both types.
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column dURI in type my.B_entity. Check if database is out of sync with code");

            Property_dURI_Index = ((short)drProp["column_index"]) - 1;
            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "dURI"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column dURI in type my.B. Check if database is out of sync with code");

            ExtendedProperty_dURI_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate the property dURI for CreateFromRecord from the agg root entity and its respective instance type

            ReaderConfiguration[Property_dURI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._dURI = StringConverter.Parse(reader, context);

            ReaderExtendedConfiguration[ExtendedProperty_dURI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._dURI = StringConverter.Parse(reader, context);

            #endregion

            //dID

            #region Property dID

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "dID"});
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column dID in type my.B_entity. Check if database is out of sync with code");

            // The dID column is read into TargetIdStore, whereas CreateTupleFrom writes the same
            // column from TargetId.
            Property_dID_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate property dID for CreateFromRecord
            
            ReaderConfiguration[Property_dID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.TargetIdStore = Utility.ParseInt(reader, context);

            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "dID"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column dID in type my.B. Check if database is out of sync with code");

            ExtendedProperty_dID_Index = ((short)drProp["column_index"]) - 1;
            
            ReaderExtendedConfiguration[ExtendedProperty_dID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.TargetIdStore = Utility.ParseInt(reader, context);

            #endregion

            //d1URI

            #region Property d1URI

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "d1URI"});
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d1URI in type my.B_entity. Check if database is out of sync with code");

            Property_d1URI_Index = ((short)drProp["column_index"]) - 1;
            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "d1URI"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d1URI in type my.B. Check if database is out of sync with code");

            ExtendedProperty_d1URI_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate the property d1URI for CreateFromRecord from the agg root entity and its respective instance type

            ReaderConfiguration[Property_d1URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._d1URI = StringConverter.Parse(reader, context);

            ReaderExtendedConfiguration[ExtendedProperty_d1URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._d1URI = StringConverter.Parse(reader, context);

            #endregion

            //d1ID

            #region Property d1ID

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "d1ID"});
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d1ID in type my.B_entity. Check if database is out of sync with code");

            Property_d1ID_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate property d1ID for CreateFromRecord
            
            ReaderConfiguration[Property_d1ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.Target1IdStore = Utility.ParseInt(reader, context);

            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "d1ID"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d1ID in type my.B. Check if database is out of sync with code");

            ExtendedProperty_d1ID_Index = ((short)drProp["column_index"]) - 1;
            
            ReaderExtendedConfiguration[ExtendedProperty_d1ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.Target1IdStore = Utility.ParseInt(reader, context);

            #endregion

            //d2URI

            #region Property d2URI

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "d2URI"});
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d2URI in type my.B_entity. Check if database is out of sync with code");

            Property_d2URI_Index = ((short)drProp["column_index"]) - 1;
            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "d2URI"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d2URI in type my.B. Check if database is out of sync with code");

            ExtendedProperty_d2URI_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate the property d2URI for CreateFromRecord from the agg root entity and its respective instance type

            ReaderConfiguration[Property_d2URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._d2URI = StringConverter.Parse(reader, context);

            ReaderExtendedConfiguration[ExtendedProperty_d2URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._d2URI = StringConverter.Parse(reader, context);

            #endregion

            //d2ID

            #region Property d2ID

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "d2ID"});
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d2ID in type my.B_entity. Check if database is out of sync with code");

            Property_d2ID_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate property d2ID for CreateFromRecord
            
            ReaderConfiguration[Property_d2ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.Target2IdStore = Utility.ParseInt(reader, context);

            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "d2ID"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d2ID in type my.B. Check if database is out of sync with code");

            ExtendedProperty_d2ID_Index = ((short)drProp["column_index"]) - 1;
            
            ReaderExtendedConfiguration[ExtendedProperty_d2ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.Target2IdStore = Utility.ParseInt(reader, context);

            #endregion

            //d22URI

            #region Property d22URI

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "d22URI"});
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d22URI in type my.B_entity. Check if database is out of sync with code");

            // The d22 and d233 pairs follow the same lookup, index and reader steps. A missing
            // column in either type still aborts the whole initialization, leaving the arrays only
            // partly mapped.
            Property_d22URI_Index = ((short)drProp["column_index"]) - 1;
            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "d22URI"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d22URI in type my.B. Check if database is out of sync with code");

            ExtendedProperty_d22URI_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate the property d22URI for CreateFromRecord from the agg root entity and its respective instance type

            ReaderConfiguration[Property_d22URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._d22URI = StringConverter.Parse(reader, context);

            ReaderExtendedConfiguration[ExtendedProperty_d22URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._d22URI = StringConverter.Parse(reader, context);

            #endregion

            //d22ID

            #region Property d22ID

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "d22ID"});
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d22ID in type my.B_entity. Check if database is out of sync with code");

            Property_d22ID_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate property d22ID for CreateFromRecord
            
            ReaderConfiguration[Property_d22ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.Target22IdStore = Utility.ParseInt(reader, context);

            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "d22ID"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d22ID in type my.B. Check if database is out of sync with code");

            ExtendedProperty_d22ID_Index = ((short)drProp["column_index"]) - 1;
            
            ReaderExtendedConfiguration[ExtendedProperty_d22ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.Target22IdStore = Utility.ParseInt(reader, context);

            #endregion

            //d233URI

            #region Property d233URI

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "d233URI"});
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d233URI in type my.B_entity. Check if database is out of sync with code");

            Property_d233URI_Index = ((short)drProp["column_index"]) - 1;
            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "d233URI"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d233URI in type my.B. Check if database is out of sync with code");

            ExtendedProperty_d233URI_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate the property d233URI for CreateFromRecord from the agg root entity and its respective instance type

            ReaderConfiguration[Property_d233URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._d233URI = StringConverter.Parse(reader, context);

            ReaderExtendedConfiguration[ExtendedProperty_d233URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._d233URI = StringConverter.Parse(reader, context);

            #endregion

            //d233ID

            #region Property d233ID

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "d233ID"});
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d233ID in type my.B_entity. Check if database is out of sync with code");

            Property_d233ID_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate property d233ID for CreateFromRecord
            
            ReaderConfiguration[Property_d233ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.Target233IdStore = Utility.ParseInt(reader, context);

            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "d233ID"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d233ID in type my.B. Check if database is out of sync with code");

            ExtendedProperty_d233ID_Index = ((short)drProp["column_index"]) - 1;
            
            ReaderExtendedConfiguration[ExtendedProperty_d233ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.Target233IdStore = Utility.ParseInt(reader, context);

            #endregion

            //d3URI

            #region Property d3URI

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "d3URI"});
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d3URI in type my.B_entity. Check if database is out of sync with code");

            Property_d3URI_Index = ((short)drProp["column_index"]) - 1;
            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "d3URI"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d3URI in type my.B. Check if database is out of sync with code");

            ExtendedProperty_d3URI_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate the property d3URI for CreateFromRecord from the agg root entity and its respective instance type

            ReaderConfiguration[Property_d3URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._d3URI = StringConverter.Parse(reader, context);

            ReaderExtendedConfiguration[ExtendedProperty_d3URI_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item._d3URI = StringConverter.Parse(reader, context);

            #endregion

            //d3ID

            #region Property d3ID

            drProp = columnsInfo.Rows.Find(new string[] {"my", "B_entity", "d3ID"});
            // d3ID is the last mapping. Once it succeeds, every property has a parse step in both
            // arrays, and all other slots keep their skip step.
            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d3ID in type my.B_entity. Check if database is out of sync with code");

            Property_d3ID_Index = ((short)drProp["column_index"]) - 1;

            //Delegates used to populate property d3ID for CreateFromRecord
            
            ReaderConfiguration[Property_d3ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.Target3IdStore = Utility.ParseInt(reader, context);

            drProp = columnsInfo.Rows.Find(new string[] { "my", "-ngs_B_type-", "d3ID"});

            if (drProp == null) throw new System.Configuration.ConfigurationException("Couldn't find column d3ID in type my.B. Check if database is out of sync with code");

            ExtendedProperty_d3ID_Index = ((short)drProp["column_index"]) - 1;
            
            ReaderExtendedConfiguration[ExtendedProperty_d3ID_Index] = 
                (Domain.LinkedEntity item, TextReader reader, int context, IServiceLocator locator) => item.Target3IdStore = Utility.ParseInt(reader, context);

            #endregion
        }

        /// <summary>
        /// Reads one nested or top-level record at the given context. The first character decides
        /// whether the field is empty: ',' or ')' returns null, with that character already
        /// consumed. Any other character is treated as the record's opening character, and parsing
        /// continues one level deeper.
        /// </summary>
        public static Domain.LinkedEntity CreateFromRecord(TextReader reader, int context, IServiceLocator locator)
        {
            // If it's null or the end of this record, return null.
            var current = reader.Read();
            if (current == ',' || current == ')')
                return null;

            // Since it's not empty or is not the end of this record, then go deep inside
            var instance = CreateFromRecord(reader, context, (context == 0) ? 1 : context << 1, locator);
            // After creating it, skip the separator.
            reader.Read();

            // The inner call received outerContext equal to context and a doubled inner context.
            // Context 0 becomes outer 0, inner 1; context 1 becomes outer 1, inner 2; context 2
            // becomes outer 2, inner 4. The extra read after it consumes one more character past
            // the record.
            return instance;
        }

        /// <summary>
        /// Parses the record body. It skips outerContext leading characters, runs every
        /// ReaderConfiguration step in order on a new entity using the inner context, then skips
        /// outerContext trailing characters. For a record whose outerContext is 2, it skips two
        /// characters on each side and passes context 4 to every column reader. ReaderConfiguration
        /// must already be built by InitializeProperties, because foreach over a null array throws.
        /// </summary>
        public static Domain.LinkedEntity CreateFromRecord(TextReader reader, int outerContext, int context, IServiceLocator locator)
        {

            //Read the opening quotes outerContext times

            for (int i = 0; i < outerContext; i++)
                reader.Read();

            Domain.LinkedEntity item = new Domain.LinkedEntity();

            // The steps must run in array order, because each one consumes its column from the
            // shared reader. The slot positions set in InitializeProperties are what tie each
            // column to the right property.
            foreach (var readStep in ReaderConfiguration)
            {
                readStep(item, reader, context, locator);
            }

            // And read the closing quotes outerContext times, too.
            for (int i = 0; i < outerContext; i++)
                reader.Read();

            // Each reference gets its own Lazy that resolves IDataCache<Domain.DomainEntity> from
            // the captured locator only when first used. Building the entity itself resolves
            // nothing from the locator.
            item.__DataCached = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });
            item.__DataCached1 = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });
            item.__DataCached2 = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });
            item.__DataCached22 = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });
            item.__DataCached233 = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });
            item.__DataCached3 = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });

            // Cloned only after all columns and cache holders are set, so __OriginalValue holds
            // the values as read from the database. Moving this line earlier would snapshot a
            // half-filled entity.
            item.__OriginalValue = item.Clone();

            return item;
        }

        /// <summary>
        /// Same flow as the three-argument CreateFromRecord, but for a record of the instance type
        /// '-ngs_B_type-'. The two must not be swapped, because each walks a different column
        /// layout.
        /// </summary>
        public static Domain.LinkedEntity CreateFromExtendedRecord(TextReader reader, int context, IServiceLocator locator)
        {
            // If it's null or the end of this record, return null.
            var current = reader.Read();
            if (current == ',' || current == ')')
                return null;

            // Since it's not empty or is not the end of this record, then go deep inside
            var instance = CreateFromExtendedRecord(reader, context, (context == 0) ? 1 : context << 1, locator);
            // After creating it, skip the separator.
            reader.Read();

            return instance;
        }

        /// <summary>
        /// Identical to the four-argument CreateFromRecord, except that it runs
        /// ReaderExtendedConfiguration, whose slot count and order follow the '-ngs_B_type-'
        /// columns.
        /// </summary>
        public static Domain.LinkedEntity CreateFromExtendedRecord(TextReader reader, int outerContext, int context, IServiceLocator locator)
        {

            //Read the opening quotes outerContext times

            for (int i = 0; i < outerContext; i++)
                reader.Read();

            Domain.LinkedEntity item = new Domain.LinkedEntity();

            foreach (var readStep in ReaderExtendedConfiguration)
            {
                readStep(item, reader, context, locator);
            }

            // And read the closing quotes outerContext times, too.
            for (int i = 0; i < outerContext; i++)
                reader.Read();

            // Same deferred cache resolution as in CreateFromRecord, with one Lazy per reference.
            item.__DataCached = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });
            item.__DataCached1 = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });
            item.__DataCached2 = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });
            item.__DataCached22 = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });
            item.__DataCached233 = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });
            item.__DataCached3 = new Lazy<IDataCache<Domain.DomainEntity>>(() =>
            {
                return ServiceLocatorHelper.Resolve<IDataCache<Domain.DomainEntity>>(locator);
            });

            // The snapshot is taken last, for the same reason as in CreateFromRecord.
            item.__OriginalValue = item.Clone();

            return item;
        }

        /// <summary>
        /// The URI is built from the ID alone through Utility.IntegerToString, and ParseURI reads
        /// it back with Utility.ToInt.
        /// </summary>
        internal static string BuildURI(int ID)
        {
            return Utility.IntegerToString(ID);
        }

        /// <summary>
        /// Reverse of BuildURI: the whole URI string is converted back into the ID.
        /// </summary>
        internal static void ParseURI(IServiceLocator locator, 
                                       string URI,
                                       out int ID)
        {
            ID = Utility.ToInt(URI);
        }


        internal static List<int> OptionalEntityReferences = new List<int>();
        #endregion
        #endregion
    }
}
