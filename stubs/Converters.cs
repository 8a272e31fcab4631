// Stand-in for the runtime that the NGS.* namespaces name: PostgreSQL record text, written from
// tuples and read field by field.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NGS.DomainPatterns;

namespace NGS.DatabasePersistence.Postgres.Converters
{
	public interface IPostgresTypeConverter
	{
		object CreateInstance(object value, IServiceLocator locator);
		PostgresTuple ToTuple(object instance);
	}

	public abstract class PostgresTuple
	{
		/// <summary>The value's text as PostgreSQL reads it; null for NULL.</summary>
		public abstract string BuildText();
	}

	public class ValueTuple : PostgresTuple
	{
		readonly string Value;

		public ValueTuple(string value)
		{
			Value = value;
		}

		public override string BuildText()
		{
			return Value;
		}
	}

	public class RecordTuple : PostgresTuple
	{
		readonly PostgresTuple[] Fields;

		public RecordTuple(PostgresTuple[] fields)
		{
			Fields = fields;
		}

		/// <summary>
		/// (a,b): NULL is an empty field; a value that is empty or holds a quote, a backslash, a
		/// comma, a parenthesis or white space is quoted, with quotes and backslashes doubled.
		/// </summary>
		public override string BuildText()
		{
			return "(" + string.Join(",", Fields.Select(it => it == null ? null : it.BuildText()).Select(Quote)) + ")";
		}

		static string Quote(string text)
		{
			if (text == null)
				return "";
			if (text.Length > 0 && !text.Any(c => c == '"' || c == '\\' || c == ',' || c == '(' || c == ')' || char.IsWhiteSpace(c)))
				return text;
			return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\"\"") + "\"";
		}
	}

	/// <summary>
	/// Reads one field of record text and the ',' or ')' after it. A field at context c that is
	/// quoted opens and closes with c quotes; inside it 2c quotes stand for one quote and 2c
	/// backslashes for one backslash. An empty field is NULL.
	/// </summary>
	public static class StringConverter
	{
		public static string Parse(TextReader reader, int context)
		{
			var first = reader.Read();
			if (first == ',' || first == ')' || first == -1)
				return null;
			var value = new StringBuilder();
			if (first != '"')
			{
				for (var ch = first; ch != ',' && ch != ')' && ch != -1; ch = reader.Read())
					value.Append((char)ch);
				return value.ToString();
			}
			for (var i = 1; i < context; i++)
				reader.Read();
			while (true)
			{
				var ch = reader.Read();
				if (ch == -1)
					return value.ToString();
				if (ch != '"' && ch != '\\')
				{
					value.Append((char)ch);
					continue;
				}
				var run = 1;
				while (reader.Peek() == ch)
				{
					reader.Read();
					run++;
				}
				value.Append((char)ch, run / (2 * context));
				if (ch == '"' && run % (2 * context) == context)
				{
					reader.Read();
					return value.ToString();
				}
			}
		}

		public static void Skip(TextReader reader, int context)
		{
			Parse(reader, context);
		}
	}

	public static class Utility
	{
		/// <summary>An int field; an empty field reads as 0.</summary>
		public static int ParseInt(TextReader reader, int context)
		{
			var text = StringConverter.Parse(reader, context);
			return text == null ? 0 : ToInt(text);
		}

		public static PostgresTuple IntegerToTuple(int value)
		{
			return new ValueTuple(IntegerToString(value));
		}

		public static string IntegerToString(int value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		public static int ToInt(string value)
		{
			return int.Parse(value, CultureInfo.InvariantCulture);
		}
	}
}
