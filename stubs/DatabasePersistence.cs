// Stand-in for the runtime that the NGS.* namespaces name: queries, sequences and typed arrays
// over PostgreSQL, with the database work handed to the real Npgsql driver.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Npgsql;
using NGS.DatabasePersistence.Postgres.Converters;

namespace NGS.DatabasePersistence
{
	public interface IDatabaseQuery
	{
		bool InTransaction { get; }
		void Execute(IDbCommand command);
		void Execute(IDbCommand command, Action<IDataReader> action);
		DataTable Fill(string sql);
	}

	public interface IDatabaseQueryManager
	{
		IDatabaseQuery CreateQuery();
		void EndQuery(IDatabaseQuery query, bool success);
	}

	public static class DatabaseQueryHelper
	{
		/// <summary>Calls the action for each row, every column handed over as text.</summary>
		public static void Execute(IDatabaseQuery query, string sql, Action<IDataReader> action)
		{
			using (var command = new NpgsqlCommand(sql) { AllResultTypesAreUnknown = true })
				query.Execute(command, action);
		}
	}
}

namespace NGS.DatabasePersistence.Postgres
{
	/// <summary>One connection and transaction per query, ended by EndQuery.</summary>
	public class PostgresQueryManager : IDatabaseQueryManager
	{
		readonly string ConnectionString;

		public PostgresQueryManager(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public IDatabaseQuery CreateQuery()
		{
			var connection = new NpgsqlConnection(ConnectionString);
			connection.Open();
			return new PostgresQuery(connection, connection.BeginTransaction());
		}

		public void EndQuery(IDatabaseQuery query, bool success)
		{
			((PostgresQuery)query).End(success);
		}

		class PostgresQuery : IDatabaseQuery
		{
			readonly NpgsqlConnection Connection;
			NpgsqlTransaction Transaction;

			public PostgresQuery(NpgsqlConnection connection, NpgsqlTransaction transaction)
			{
				Connection = connection;
				Transaction = transaction;
			}

			public bool InTransaction { get { return Transaction != null; } }

			IDbCommand Bind(IDbCommand command)
			{
				command.Connection = Connection;
				command.Transaction = Transaction;
				return command;
			}

			public void Execute(IDbCommand command)
			{
				Bind(command).ExecuteNonQuery();
			}

			public void Execute(IDbCommand command, Action<IDataReader> action)
			{
				using (var reader = Bind(command).ExecuteReader())
					while (reader.Read())
						action(reader);
			}

			public DataTable Fill(string sql)
			{
				var table = new DataTable();
				using (var command = new NpgsqlCommand(sql))
				using (var reader = Bind(command).ExecuteReader())
					table.Load(reader);
				return table;
			}

			public void End(bool success)
			{
				if (success)
					Transaction.Commit();
				else
					Transaction.Rollback();
				Transaction = null;
				Connection.Close();
			}
		}
	}

	public interface IPostgresConverterRepository
	{
		void RegisterConverter(Type type, IPostgresTypeConverter converter);
		IPostgresTypeConverter GetConverter(Type type);
	}

	public class PostgresConverterRepository : IPostgresConverterRepository
	{
		readonly ConcurrentDictionary<Type, IPostgresTypeConverter> Converters = new ConcurrentDictionary<Type, IPostgresTypeConverter>();

		public void RegisterConverter(Type type, IPostgresTypeConverter converter)
		{
			Converters[type] = converter;
		}

		public IPostgresTypeConverter GetConverter(Type type)
		{
			return Converters[type];
		}
	}

	public static class PostgresSequence
	{
		/// <summary>One value of nextValueSql per item, in item order.</summary>
		public static void Fill<T, TValue>(IDatabaseQuery query, IEnumerable<T> items, string nextValueSql, Action<T, TValue> setter)
		{
			var list = items.ToList();
			if (list.Count == 0)
				return;
			var index = 0;
			using (var command = new NpgsqlCommand("SELECT " + nextValueSql + " FROM generate_series(1, @count)"))
			{
				command.Parameters.AddWithValue("count", list.Count);
				query.Execute(command, dr => setter(list[index++], (TValue)dr.GetValue(0)));
			}
		}

		public static void Fill<T>(IDatabaseQuery query, IEnumerable<T> items, string nextValueSql, Action<T, int> setter)
		{
			Fill<T, int>(query, items, nextValueSql, setter);
		}
	}

	public static class PostgresTypedArray
	{
		/// <summary>The items as a PostgreSQL array literal inside a quoted SQL string.</summary>
		public static void ToArray<T>(TextWriter writer, IEnumerable<T> items, Func<T, PostgresTuple> converter)
		{
			var elements = items.Select(it => converter(it)).Select(it => it == null ? null : it.BuildText())
				.Select(it => it == null ? "NULL" : "\"" + it.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
			writer.Write("'{" + string.Join(",", elements).Replace("'", "''") + "}'");
		}
	}

	public static class PostgresRecordConverter
	{
		/// <summary>The URIs as SQL string literals separated by commas.</summary>
		public static string BuildSimpleUriList(IEnumerable<string> uris)
		{
			return string.Join(",", uris.Select(it => "'" + it.Replace("'", "''") + "'"));
		}
	}
}
