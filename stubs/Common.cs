// Stand-in for the runtime that the NGS.* namespaces name: string formatting, the SQL text
// stream that the repositories write into, and the in-process change notifier.
using System;
using System.IO;
using System.Text;
using NGS.DomainPatterns;

namespace NGS
{
	public static class StringHelper
	{
		public static string With(this string format, params object[] args)
		{
			return string.Format(format, args);
		}
	}
}

namespace NGS.Utility
{
	public class ChunkedMemoryStream : MemoryStream
	{
		static readonly Encoding Utf8 = new UTF8Encoding(false);

		public static ChunkedMemoryStream Create()
		{
			return new ChunkedMemoryStream();
		}

		/// <summary>A writer into this stream that leaves the stream open.</summary>
		public TextWriter GetWriter()
		{
			return new StreamWriter(this, Utf8, 1024, true);
		}

		/// <summary>The text it holds, so that it can stand where a command text is asked for.</summary>
		public static implicit operator string(ChunkedMemoryStream stream)
		{
			return Utf8.GetString(stream.ToArray());
		}
	}
}

namespace NGS.Common
{
	/// <summary>The in-process notifier that the host registers: each notice raises Notified.</summary>
	public class EagerNotification : IEagerNotification
	{
		public event Action<NotifyInfo> Notified;

		public void Notify(NotifyInfo info)
		{
			var handler = Notified;
			if (handler != null)
				handler(info);
		}
	}
}
