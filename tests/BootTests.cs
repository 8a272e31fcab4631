/*
 * Checks that booting the example host registers a converter of the expected generated class for
 * each of the four domain types, and that a context resolves each repository, queryable and lookup
 * delegate for them. It also checks that converter initialization fails with a
 * ConfigurationException naming the column when the type-info table lacks that column's row. That
 * test reads the table from the database's Load_Type_Info function, removes one row from a copy,
 * and reinitializes from the full table afterwards, so later tests sharing the root factory keep
 * working converters.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Domain;
using NGS.DatabasePersistence;
using NGS.DatabasePersistence.Postgres;
using NGS.DomainPatterns;
using NGS.Extensibility;
using Xunit;

namespace Tests
{
	public class BootTests
	{
		[Fact]
		public void BootRegistersTheConvertersAndEveryServiceOfEachAggregate()
		{
			var converters = Db.Root.Resolve<IPostgresConverterRepository>();
			Assert.IsType<_DatabaseCommon.Factorymy_A.AConverter>(converters.GetConverter(typeof(EntityA)));
			Assert.IsType<_DatabaseCommon.Factorymy_B.BConverter>(converters.GetConverter(typeof(LinkedEntity)));
			Assert.IsType<_DatabaseCommon.Factorymy_C.CConverter>(converters.GetConverter(typeof(SimpleEntity)));
			Assert.IsType<_DatabaseCommon.Factorymy_D.DConverter>(converters.GetConverter(typeof(DomainEntity)));
			Db.Run(c =>
			{
				Services<EntityA>(c);
				Services<LinkedEntity>(c);
				Services<SimpleEntity>(c);
				Services<DomainEntity>(c);
				Assert.NotNull(c.Resolve<IDataCache<DomainEntity>>());
				// The 0 is returned only because Db.Run needs a result.
				return 0;
			});
		}

		static void Services<T>(IObjectFactory context)
		{
			Assert.NotNull(context.Resolve<IQueryableRepository<T>>());
			Assert.NotNull(context.Resolve<IRepository<T>>());
			Assert.NotNull(context.Resolve<IPersistableRepository<T>>());
			Assert.NotNull(context.Resolve<IAggregateRootRepository<T>>());
			Assert.NotNull(context.Resolve<IQueryable<T>>());
			Assert.NotNull(context.Resolve<Func<string, T>>());
			Assert.NotNull(context.Resolve<Func<IEnumerable<string>, T[]>>());
		}

		[Fact]
		public void ATypeInfoTableWithoutAColumnStopsBootNamingTheColumn()
		{
			var table = Db.Run(c => c.Resolve<IDatabaseQuery>().Fill("SELECT * FROM \"-NGS-\".Load_Type_Info()"));
			// Rows.Find requires a primary key, so the first three columns become one; the row is
			// then found by those three values.
			table.PrimaryKey = new[] { table.Columns[0], table.Columns[1], table.Columns[2] };
			// Copy leaves the original table whole for the restore in the finally block.
			var lacking = table.Copy();
			lacking.Rows.Find(new object[] { "my", "B_entity", "d233URI" }).Delete();
			// Without AcceptChanges the deleted row would stay in the table with RowState Deleted;
			// accepting removes it, so Initialize really sees it gone.
			lacking.AcceptChanges();
			try
			{
				var error = Assert.Throws<ConfigurationException>(() => _DatabaseConfiguration.DatabaseConverters.Initialize(lacking));
				Assert.Contains("d233URI", error.Message);
			}
			finally
			{
				// Runs even when the assertion fails, because every later test uses the converters
				// held by the shared boot.
				_DatabaseConfiguration.DatabaseConverters.Initialize(table);
			}
		}
	}
}
