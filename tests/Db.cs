using System;
using System.Collections.Generic;
using System.Linq;
using Domain;
using Example;
using Newtonsoft.Json;
using NGS.Common;
using NGS.DomainPatterns;
using NGS.Extensibility;
using Xunit;

// The tests share one booted factory and one database.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>The example's boot, shared by the tests, and the notices it receives.</summary>
	static class Db
	{
		public static readonly ObjectFactory Root = Host.Boot();
		public static readonly List<NotifyInfo> Notices = new List<NotifyInfo>();

		static Db()
		{
			((EagerNotification)Root.Resolve<IEagerNotification>()).Notified += Notices.Add;
		}

		public static T Run<T>(Func<ObjectFactory, T> work)
		{
			return Host.InContext(Root, work);
		}

		public static T[] Create<T>(int count, Action<T[]> initialize = null)
		{
			return Run(c => c.Resolve<IAggregateRootRepository<T>>().Create(count, initialize));
		}

		public static T[] Find<T>(params string[] uris)
		{
			return Run(c => c.Resolve<IRepository<T>>().Find(uris));
		}

		/// <summary>Points each my.B at six new my.D records.</summary>
		public static void Link(LinkedEntity[] items)
		{
			var targets = Create<DomainEntity>(6);
			foreach (var item in items)
			{
				item.Target = targets[0];
				item.Target1 = targets[1];
				item.Target2 = targets[2];
				item.Target22 = targets[3];
				item.Target233 = targets[4];
				item.Target3 = targets[5];
			}
		}

		public static string Json(object item)
		{
			return JsonConvert.SerializeObject(item);
		}

		public static string[] Uris<T>(IEnumerable<T> items) where T : IIdentifiable
		{
			return items.Select(it => it.URI).ToArray();
		}

		/// <summary>Asserts the notices since the last call, and forgets them.</summary>
		public static void Noticed(params (string name, NotifyInfo.OperationEnum operation, string[] uris)[] expected)
		{
			Assert.Equal(expected.Select(it => it.name + " " + it.operation + " " + string.Join(",", it.uris)),
				Notices.Select(it => it.Name + " " + it.Operation + " " + string.Join(",", it.URI)));
			Notices.Clear();
		}
	}
}
