/*
 * Converts EntityA to and from PostgreSQL record text, in two column layouts whose field positions
 * are read at startup from a table describing the database types. InitializeProperties fills the
 * static column counts, field indexes and one reader per column. It must run before any tuple is
 * built or record read, and every instance shares that state. Reading walks the per-column readers
 * in order. Writing puts URI and ID at their columns and leaves every other column NULL.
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


namespace _DatabaseCommon.Factorymy_A
{
    /// <summary>
    /// Reads and writes Domain.EntityA as PostgreSQL record text, in two column layouts: the
    /// entity layout and the extended layout. Column positions come from the database at startup,
    /// so InitializeProperties must run before any conversion.
    /// </summary>
    internal class AConverter : IPostgresTypeConverter
    {
        /// <summary>
        /// Number of columns that the database reports for A_entity. It sizes the tuples written
        /// and the reader array.
        /// </summary>
        private static int ColumnCount;
        private static int ExtendedColumnCount;
        /// <summary>
        /// One action per column, in column order. Each action consumes exactly its own field
        /// together with the delimiter after it.
        /// </summary>
        private static Action<Domain.EntityA, TextReader, int, IServiceLocator>[] ReaderConfiguration;
        private static Action<Domain.EntityA, TextReader, int, IServiceLocator>[] ReaderExtendedConfiguration;
        // Add reader for each property.
        private static int Property_URI_Index;
        private static int ExtendedProperty_URI_Index;
        private static int Property_ID_Index;
        private static int ExtendedProperty_ID_Index;
        
		public AConverter()
		{
		}
		
		/// <summary>
		/// Null gives null. A string or any other value is read as text, at context 0.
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
            return CreateTupleFrom(instance as Domain.EntityA);
        }
        
        public static NGS.DatabasePersistence.Postgres.Converters.RecordTuple CreateExtendedTupleFrom(Domain.EntityA item)
        {
            if (item == null) return null;
            var tuple = new PostgresTuple[ExtendedColumnCount];
            tuple[ExtendedProperty_URI_Index] = new ValueTuple(item.URI);
            tuple[ExtendedProperty_ID_Index] = Utility.IntegerToTuple(item.ID);
            return new NGS.DatabasePersistence.Postgres.Converters.RecordTuple(tuple);
        }
        
        /// <summary>
        /// Only URI and ID are set, and other columns stay null, which is written as an empty
        /// field. With URI at index 0 and ID at index 1, ID 5 becomes (5,5).
        /// </summary>
        public static NGS.DatabasePersistence.Postgres.Converters.RecordTuple CreateTupleFrom(Domain.EntityA item)
        {
            if (item == null) return null;
            var tuple = new PostgresTuple[ColumnCount];
            tuple[Property_URI_Index] = new ValueTuple(item.URI);
            tuple[Property_ID_Index] = Utility.IntegerToTuple(item.ID);
            return new NGS.DatabasePersistence.Postgres.Converters.RecordTuple(tuple);
        }
        
        /// <summary>
        /// columnsInfo must have a primary key that Rows.Find can match on schema, type and column
        /// name. Each row's column_index is 1-based and stored as a short.
        /// </summary>
        internal static void InitializeProperties(DataTable columnsInfo)
        {
            var typeRow = default(DataRow);
            ColumnCount = columnsInfo.Select("type_schema = 'my' AND type_name = 'A_entity'").Length;
            ExtendedColumnCount = columnsInfo.Select("type_schema = 'my' AND type_name = '-ngs_A_type-'").Length;
            // The array has at least one slot even when the type has no columns.
            ReaderConfiguration = new Action<Domain.EntityA, TextReader, int, IServiceLocator>[ColumnCount > 0 ? ColumnCount : 1];
            ReaderExtendedConfiguration = new Action<Domain.EntityA, TextReader, int, IServiceLocator>[ExtendedColumnCount > 0 ? ExtendedColumnCount : 1];
            // default fallback
            for (int i = 0; i < ColumnCount; i++)
            {
                ReaderConfiguration[i] = (agg, tr, c, sl) => StringConverter.Skip(tr, c);
            }
            // This only happens when ColumnCount is 0. The single slot then reads one character in
            // place of a field.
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
            typeRow = columnsInfo.Rows.Find(new string[] { "my", "A_entity", "URI" });
            // A column missing in the database stops initialization with a ConfigurationException,
            // before any reader is replaced.
            if (typeRow == null) throw new ConfigurationException("Couldn't find column URI in type my.A_entity. Check if database is out of sync with code");
            // For example, column_index 2 becomes slot 1.
            Property_URI_Index = (short)typeRow["column_index"] - 1; // adjust to C indexing (from 0)
            typeRow = columnsInfo.Rows.Find(new string[] { "my", "-ngs_A_type-", "URI" });
            if (typeRow == null) throw new ConfigurationException("Couldn't find column URI in type my.A. Check if database is out of sync with code");
            ExtendedProperty_URI_Index = (short)typeRow["column_index"] - 1; // adjust to C indexing (from 0)
            // The URI and ID slots replace the default skip readers. Every other column is still
            // read and discarded.
            ReaderConfiguration[Property_URI_Index] = (item, reader, context, locator) => item.URI = StringConverter.Parse(reader, context);
            ReaderExtendedConfiguration[ExtendedProperty_URI_Index] = (item, reader, context, locator) => item.URI = StringConverter.Parse(reader, context);
            typeRow = columnsInfo.Rows.Find(new string[] { "my", "A_entity", "ID" });
            if (typeRow == null) throw new ConfigurationException("Couldn't find column ID in type my.A_entity. Check if database is out of sync with code");
            Property_ID_Index = (short)typeRow["column_index"] - 1; // adjust to C indexing (from 0)
            // The value is stored in the _ID field, and an empty field reads as 0.
            ReaderConfiguration[Property_ID_Index] = (item, reader, context, locator) => item._ID = Utility.ParseInt(reader, context);
            typeRow = columnsInfo.Rows.Find(new string[] { "my", "-ngs_A_type-", "ID" });
            if (typeRow == null) throw new ConfigurationException("Couldn't find column ID in type my.A. Check if database is out of sync with code");
            ExtendedProperty_ID_Index = (short)typeRow["column_index"] - 1; // adjust to C indexing (from 0)
            ReaderExtendedConfiguration[ExtendedProperty_ID_Index] = (item, reader, context, locator) => item._ID = Utility.ParseInt(reader, context);
        }

        /// <summary>
        /// A ',' or ')' as the first character means an empty field, which gives a null record.
        /// </summary>
        public static Domain.EntityA CreateFromRecord(TextReader reader, int context, IServiceLocator locator)
        {
            var first = reader.Read();
            if (first == ',' || first == ')') return null;
            // Context 0 (top level) becomes 1, and a nested context doubles, so 1 becomes 2 and 2
            // becomes 4. Each nesting level doubles the quoting of the fields inside.
            var result = CreateFromRecord(reader, context, context == 0 ? 1 : (context << 1), locator);
            reader.Read(); // Skip ending ')'
            return result;
        }
        
        public static Domain.EntityA CreateFromRecord(TextReader reader, int outerContext, int context, IServiceLocator locator)
        {
			// When called from the overload above, outerContext is the caller's context, so a
			// top-level read skips nothing here, since its '(' was already read.
			for (var i = 0; i < outerContext; i++) reader.Read(); // Skip beginning '(' of this item.
            var item = new EntityA();
            foreach(var readExpression in ReaderConfiguration)
            {
                readExpression(item, reader, context, locator);
            }
            for (var i = 0; i < outerContext; i++) reader.Read(); // Skip ending ')' of this item.
			// The clone keeps the state as loaded, separate from later changes to the item.
			item.__OriginalValue = item.Clone();
            return item;
        }

        public static Domain.EntityA CreateFromExtendedRecord(TextReader reader, int context, IServiceLocator locator)
        {
            var first = reader.Read();
            if (first == ',' || first == ')') return null;
            // Same steps as CreateFromRecord, but using the extended layout's column readers.
            var result = CreateFromExtendedRecord(reader, context, context == 0 ? 1 : (context << 1), locator);
            reader.Read(); // Skip ending ')'
            return result;
        }
        
        public static Domain.EntityA CreateFromExtendedRecord(TextReader reader, int outerContext, int context, IServiceLocator locator)
        {
			for (var i = 0; i < outerContext; i++) reader.Read(); // Skip beginning '(' of this item.
            var item = new EntityA();
            foreach(var readExpression in ReaderExtendedConfiguration)
            {
                readExpression(item, reader, context, locator);
            }
            for (var i = 0; i < outerContext; i++) reader.Read(); // Skip ending ')' of this item.
			item.__OriginalValue = item.Clone();
            return item;
        }
        
        /// <summary>
        /// The URI is the ID written in invariant culture, with no prefix.
        /// </summary>
        internal static string BuildURI(int ID)
        {
            return Utility.IntegerToString(ID);
        }
    }
}
