/*
 * Round-trips each of the four entity types through PostgreSQL and back through its converter, for
 * a URI full of characters that need quoting, an empty URI and a null URI. RoundTrip writes a
 * one-element array literal with PostgresTypedArray, casts it to the composite type in SQL and
 * takes element 1. The server prints the result as text, which is then parsed by the converter's
 * CreateInstance, by the generated record reader and by the extended-record reader. Each result is
 * compared to the original as JSON.
 */
using System;
using System.IO;
using Domain;
using NGS.DatabasePersistence;
using NGS.DatabasePersistence.Postgres;
using NGS.DatabasePersistence.Postgres.Converters;
using NGS.DomainPatterns;
using NGS.Extensibility;
using Xunit;
using A = _DatabaseCommon.Factorymy_A.AConverter;
using B = _DatabaseCommon.Factorymy_B.BConverter;
using C = _DatabaseCommon.Factorymy_C.CConverter;
using D = _DatabaseCommon.Factorymy_D.DConverter;

namespace Tests
{
	/// <summary>
	/// Each record is written as the repositories write it, read and printed back by PostgreSQL,
	/// and read by the converter: alone, nested in a field beside a NULL record, and in the
	/// extended layout.
	/// </summary>
	public class ConverterTests
	{
		/// <summary>
		/// Holds a comma, a double quote, a backslash, a space and parentheses, all of which record
		/// and array text must quote or escape.
		/// </summary>
		const string Awkward = "a,\"b\\ (c)";

		[Fact]
		public void ConvertersReadBackQuotedEmptyAndNullFieldsInBothLayouts()
		{
			foreach (var uri in new[] { Awkward, "", null })
			{
				RoundTrip(new EntityA { URI = uri, ID = 5 }, "A", A.CreateFromRecord, A.CreateFromExtendedRecord, A.CreateExtendedTupleFrom);
				// The _d3URI field is always Awkward, so the quoting path is tested even when the
				// entity's own URI is empty or null.
				RoundTrip(new LinkedEntity { URI = uri, ID = 5, _d22URI = uri, Target22Id = 3, _d3URI = Awkward }, "B",
					B.CreateFromRecord, B.CreateFromExtendedRecord, B.CreateExtendedTupleFrom);
				RoundTrip(new SimpleEntity { URI = uri, ID = 5 }, "C", C.CreateFromRecord, C.CreateFromExtendedRecord, C.CreateExtendedTupleFrom);
				RoundTrip(new DomainEntity { URI = uri, ID = 5 }, "D", D.CreateFromRecord, D.CreateFromExtendedRecord, D.CreateExtendedTupleFrom);
			}
		}

		static void RoundTrip<T>(T item, string name, Func<TextReader, int, IServiceLocator, T> read,
			Func<TextReader, int, IServiceLocator, T> readExtended, Func<T, PostgresTuple> extendedTuple)
		{
			var converter = Db.Root.Resolve<IPostgresConverterRepository>().GetConverter(typeof(T));
			var type = "\"my\".\"" + name + "_entity\"";
			// For C this gives ('{...}'::"my"."C_entity"[])[1]; PostgreSQL arrays start at 1.
			var record = "(" + AsArray(item, it => converter.ToTuple(it)) + "::" + type + "[])[1]";
			Assert.Equal(Db.Json(item), Db.Json(converter.CreateInstance(Select(record), Db.Root)));

			var reader = new StringReader(Select("ROW(" + record + ", NULL::" + type + ")"));
			// Consumes the row's opening parenthesis so the reader stands at the first field.
			reader.Read();
			Assert.Equal(Db.Json(item), Db.Json(read(reader, 1, Db.Root)));
			// The first read has consumed the nested record, so this second read of the same
			// reader meets the NULL field and must give null.
			Assert.Null(read(reader, 1, Db.Root));

			var extended = "(" + AsArray(item, extendedTuple) + "::\"my\".\"-ngs_" + name + "_type-\"[])[1]";
			// A fresh reader is used here because the extended record is not nested in a row.
			Assert.Equal(Db.Json(item), Db.Json(readExtended(new StringReader(Select(extended)), 0, Db.Root)));
		}

		static string AsArray<T>(T item, Func<T, PostgresTuple> tuple)
		{
			var writer = new StringWriter();
			PostgresTypedArray.ToArray(writer, new[] { item }, tuple);
			return writer.ToString();
		}

		/// <summary>The text that PostgreSQL prints for the expression.</summary>
		static string Select(string expression)
		{
			return Db.Run(c =>
			{
				string text = null;
				// The SELECT yields one row, so text ends up holding that row's only column.
				DatabaseQueryHelper.Execute(c.Resolve<IDatabaseQuery>(), "SELECT " + expression, dr => text = (string)dr.GetValue(0));
				return text;
			});
		}
	}
}
