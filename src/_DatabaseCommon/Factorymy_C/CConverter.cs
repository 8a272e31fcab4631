/*
 * Converts Domain.SimpleEntity between Postgres record text and PostgresTuple form, for two
 * layouts: the my.C_entity type and the extended my.-ngs_C_type- type. InitializeProperties must
 * run first, because it fills the static column counts, zero-based URI and ID positions and
 * per-column reader delegates from a column metadata table. CreateFromRecord and
 * CreateFromExtendedRecord then run those delegates in column order over a TextReader.
 * CreateTupleFrom and CreateExtendedTupleFrom place URI and ID at the looked-up positions. All of
 * this state is static and shared by every converter instance.
 */
using System.IO;
using System;
using NGS.DomainPatterns;
using NGS;
using NGS.DatabasePersistence.Postgres.Converters;
using ValueTuple = NGS.DatabasePersistence.Postgres.Converters.ValueTuple;
using Domain;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Configuration;


namespace _DatabaseCommon.Factorymy_C
{
    internal class CConverter : IPostgresTypeConverter
    {
        /// <summary>
        /// Number of metadata rows for each layout, meaning one row per database column.
        /// </summary>
        private static int ColumnCount;
        private static int ExtendedColumnCount;
        /// <summary>
        /// One delegate per zero-based column position; each delegate consumes that column's text
        /// and may set a field on the entity.
        /// </summary>
        private static Action<Domain.SimpleEntity, TextReader, int, IServiceLocator>[] ReaderConfiguration;
        private static Action<Domain.SimpleEntity, TextReader, int, IServiceLocator>[] ReaderExtendedConfiguration;
        // Add reader for each property.
        private static int Property_URI_Index;
        private static int ExtendedProperty_URI_Index;
        private static int Property_ID_Index;
        private static int ExtendedProperty_ID_Index;
        internal static List<int> OptionalEntityReferences = new List<int>();
        
		public CConverter()
		{
		}
		
		/// <summary>
		/// Null gives null; a TextReader is used as is, a string is wrapped, and any other value is
		/// parsed from its ToString text. The reader is disposed afterwards, including one passed
		/// in. Context 0 means a top-level record.
		/// </summary>
		public object CreateInstance(object value, IServiceLocator locator)
        {
            if (value == null) return null;
            TextReader reader = (value as TextReader) ?? new StringReader(value as string ?? value.ToString());
            using (reader)
            {
                return CreateFromRecord(reader, default(int), locator);
            }
        }
        
        public PostgresTuple ToTuple(object instance)
        {
            return CreateTupleFrom(instance as Domain.SimpleEntity);
        }
        
        public static NGS.DatabasePersistence.Postgres.Converters.RecordTuple CreateExtendedTupleFrom(Domain.SimpleEntity item)
        {
            if (item == null) return null;
            // Only URI and ID are filled; other slots stay null. The array length and indices come
            // from InitializeProperties, so calling this earlier uses zero counts.
            var tuple = new PostgresTuple[ExtendedColumnCount];
            tuple[ExtendedProperty_URI_Index] = new ValueTuple(item.URI);
            tuple[ExtendedProperty_ID_Index] = Utility.IntegerToTuple(item.ID);
            return new NGS.DatabasePersistence.Postgres.Converters.RecordTuple(tuple);
        }
        
        public static NGS.DatabasePersistence.Postgres.Converters.RecordTuple CreateTupleFrom(Domain.SimpleEntity item)
        {
            if (item == null) return null;
            var tuple = new PostgresTuple[ColumnCount];
            tuple[Property_URI_Index] = new ValueTuple(item.URI);
            tuple[Property_ID_Index] = Utility.IntegerToTuple(item.ID);
            return new NGS.DatabasePersistence.Postgres.Converters.RecordTuple(tuple);
        }
        
        internal static void InitializeProperties(DataTable columnsInfo)
        {
            var typeRow = default(DataRow);
            // DataTable.Select filters the metadata rows; the count of matching rows is the column
            // count.
            ColumnCount = columnsInfo.Select("type_schema = 'my' AND type_name = 'C_entity'").Length;
            ExtendedColumnCount = columnsInfo.Select("type_schema = 'my' AND type_name = '-ngs_C_type-'").Length;
            // The array keeps at least one slot so the fallback below has somewhere to go when no
            // columns are found.
            ReaderConfiguration = new Action<Domain.SimpleEntity, TextReader, int, IServiceLocator>[ColumnCount > 0 ? ColumnCount : 1];
            ReaderExtendedConfiguration = new Action<Domain.SimpleEntity, TextReader, int, IServiceLocator>[ExtendedColumnCount > 0 ? ExtendedColumnCount : 1];
            // default fallback
            for (int i = 0; i < ColumnCount; i++)
            {
                // Every column starts as a skip, so columns the code does not map are still
                // consumed in order.
                ReaderConfiguration[i] = (agg, tr, c, sl) => StringConverter.Skip(tr, c);
            }
            // True only when ColumnCount is 0 and the array has its single spare slot.
            if (ColumnCount != ReaderConfiguration.Length)
                ReaderConfiguration[0] = (agg, tr, c, sl) => tr.Read(); // only skipping opening '('
            // default fallback
            for (int i = 0; i < ExtendedColumnCount; i++)
            {
                ReaderExtendedConfiguration[i] = (agg, tr, c, sl) => StringConverter.Skip(tr, c);
            }
            if (ExtendedColumnCount != ReaderExtendedConfiguration.Length)
                ReaderExtendedConfiguration[0] = (agg, tr, c, sl) => tr.Read(); // only skipping opening '('
            // for each property add a configuration expression.
            typeRow = columnsInfo.Rows.Find(new string[] { "my", "C_entity", "URI" });
            if (typeRow == null) throw new ConfigurationException("Couldn't find column URI in type my.C_entity. Check if database is out of sync with code");
            // The unboxing cast only works if column_index is stored as Int16. For example,
            // database column 1 becomes slot 0.
            Property_URI_Index = (short)typeRow["column_index"] - 1; // adjust to C indexing (from 0)
            typeRow = columnsInfo.Rows.Find(new string[] { "my", "-ngs_C_type-", "URI" });
            if (typeRow == null) throw new ConfigurationException("Couldn't find column URI in type my.C. Check if database is out of sync with code");
            ExtendedProperty_URI_Index = (short)typeRow["column_index"] - 1; // adjust to C indexing (from 0)
            // These assignments overwrite the skip defaults at the URI slots, so they must come
            // after the fallback loops.
            ReaderConfiguration[Property_URI_Index] = (item, reader, context, locator) => item.URI = StringConverter.Parse(reader, context);
            ReaderExtendedConfiguration[ExtendedProperty_URI_Index] = (item, reader, context, locator) => item.URI = StringConverter.Parse(reader, context);
            typeRow = columnsInfo.Rows.Find(new string[] { "my", "C_entity", "ID" });
            if (typeRow == null) throw new ConfigurationException("Couldn't find column ID in type my.C_entity. Check if database is out of sync with code");
            Property_ID_Index = (short)typeRow["column_index"] - 1; // adjust to C indexing (from 0)
            // Writes the backing field directly, replacing the temporary counter value from
            // construction.
            ReaderConfiguration[Property_ID_Index] = (item, reader, context, locator) => item._ID = Utility.ParseInt(reader, context);
            typeRow = columnsInfo.Rows.Find(new string[] { "my", "-ngs_C_type-", "ID" });
            if (typeRow == null) throw new ConfigurationException("Couldn't find column ID in type my.C. Check if database is out of sync with code");
            ExtendedProperty_ID_Index = (short)typeRow["column_index"] - 1; // adjust to C indexing (from 0)
            ReaderExtendedConfiguration[ExtendedProperty_ID_Index] = (item, reader, context, locator) => item._ID = Utility.ParseInt(reader, context);
        }

        /// <summary>
        /// A first character of ',' or ')' means an empty value, and null is returned with nothing
        /// more consumed. Otherwise the inner call gets outerContext equal to context and an inner
        /// context of 1 when context is 0, or double it otherwise. Traced: 0 gives outer 0 and
        /// inner 1, and 1 gives outer 1 and inner 2. One trailing character is then read.
        /// </summary>
        public static Domain.SimpleEntity CreateFromRecord(TextReader reader, int context, IServiceLocator locator)
        {
            var first = reader.Read();
            if (first == ',' || first == ')') return null;
            var result = CreateFromRecord(reader, context, context == 0 ? 1 : (context << 1), locator);
            reader.Read(); // Skip ending ')'
            return result;
        }
        
        public static Domain.SimpleEntity CreateFromRecord(TextReader reader, int outerContext, int context, IServiceLocator locator)
        {
			// Skips outerContext characters, none at the top level, before the first field.
			for (var i = 0; i < outerContext; i++) reader.Read(); // Skip beginning '(' of this item.
            var item = new SimpleEntity();
            foreach(var readExpression in ReaderConfiguration)
            {
                readExpression(item, reader, context, locator);
            }
            for (var i = 0; i < outerContext; i++) reader.Read(); // Skip ending ')' of this item.
			// The snapshot has to be taken after every field is read, so the original value
			// matches what was loaded.
			item.__OriginalValue = item.Clone();
            return item;
        }

        /// <summary>
        /// Same null check and context doubling as CreateFromRecord, but reads the extended column
        /// layout.
        /// </summary>
        public static Domain.SimpleEntity CreateFromExtendedRecord(TextReader reader, int context, IServiceLocator locator)
        {
            var first = reader.Read();
            if (first == ',' || first == ')') return null;
            var result = CreateFromExtendedRecord(reader, context, context == 0 ? 1 : (context << 1), locator);
            reader.Read(); // Skip ending ')'
            return result;
        }
        
        public static Domain.SimpleEntity CreateFromExtendedRecord(TextReader reader, int outerContext, int context, IServiceLocator locator)
        {
			for (var i = 0; i < outerContext; i++) reader.Read(); // Skip beginning '(' of this item.
            var item = new SimpleEntity();
            foreach(var readExpression in ReaderExtendedConfiguration)
            {
                readExpression(item, reader, context, locator);
            }
            for (var i = 0; i < outerContext; i++) reader.Read(); // Skip ending ')' of this item.
			item.__OriginalValue = item.Clone();
            return item;
        }
        
        /// <summary>
        /// The URI text is the ID rendered by Utility.IntegerToString; ParseURI reverses it with
        /// Utility.ToInt.
        /// </summary>
        internal static string BuildURI(int ID)
        {
            return Utility.IntegerToString(ID);
        }

        internal static void ParseURI(IServiceLocator locator, string URI, out int ID)
        {
            ID = Utility.ToInt(URI);
        }
    }
}
