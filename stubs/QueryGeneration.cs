// Stand-in for the runtime that the NGS.* namespaces name: LINQ over the aggregates' views. In
// place of the runtime's LINQ-to-SQL generator it reads every row of the view and applies the
// query in memory; the LINQ parsing is the real Remotion.Linq package's.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NGS.DomainPatterns;
using Remotion.Linq;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.Expressions;
using Remotion.Linq.Clauses.ResultOperators;
using Remotion.Linq.Parsing;
using Remotion.Linq.Parsing.Structure;

namespace NGS.DatabasePersistence.Postgres.QueryGeneration
{
	public class Queryable<T> : QueryableBase<T>
	{
		public Queryable(IQueryExecutor executor)
			: base(QueryParser.CreateDefault(), executor) { }

		public Queryable(IQueryProvider provider, Expression expression)
			: base(provider, expression) { }
	}

	public class QueryExecutor : IQueryExecutor
	{
		static readonly ConcurrentDictionary<Type, string> Sources = new ConcurrentDictionary<Type, string>();

		/// <summary>Names the view whose rows are the records of the type.</summary>
		public static void RegisterSource(Type type, string view)
		{
			Sources[type] = view;
		}

		readonly IDatabaseQuery Query;
		readonly IServiceLocator Locator;

		public QueryExecutor(IDatabaseQuery query, IServiceLocator locator)
		{
			Query = query;
			Locator = locator;
		}

		public IEnumerable<T> ExecuteCollection<T>(QueryModel queryModel)
		{
			return Run(queryModel).Cast<T>().ToList();
		}

		public T ExecuteSingle<T>(QueryModel queryModel, bool returnDefaultWhenEmpty)
		{
			var items = ExecuteCollection<T>(queryModel);
			return returnDefaultWhenEmpty ? items.SingleOrDefault() : items.Single();
		}

		public T ExecuteScalar<T>(QueryModel queryModel)
		{
			return ExecuteSingle<T>(queryModel, false);
		}

		IEnumerable<object> Run(QueryModel model)
		{
			var from = model.MainFromClause;
			var subQuery = from.FromExpression as SubQueryExpression;
			var items = subQuery != null ? Run(subQuery.QueryModel) : Load(from.ItemType);
			foreach (var clause in model.BodyClauses)
			{
				var where = clause as WhereClause;
				if (where == null)
					throw new NotSupportedException("Query clause " + clause.GetType().Name + " is not supported");
				var predicate = Compile(where.Predicate, from);
				items = items.Where(it => (bool)predicate(it));
			}
			items = items.Select(Compile(model.SelectClause.Selector, from));
			foreach (var op in model.ResultOperators)
			{
				if (op is CastResultOperator)
				{
					var type = ((CastResultOperator)op).CastItemType;
					items = ((IEnumerable)typeof(Enumerable).GetMethod("Cast").MakeGenericMethod(type).Invoke(null, new object[] { items })).Cast<object>();
				}
				else if (op is SkipResultOperator)
					items = items.Skip(((SkipResultOperator)op).GetConstantCount());
				else if (op is TakeResultOperator)
					items = items.Take(((TakeResultOperator)op).GetConstantCount());
				else
					throw new NotSupportedException("Query operator " + op.GetType().Name + " is not supported");
			}
			return items;
		}

		IEnumerable<object> Load(Type type)
		{
			var converter = Locator.Resolve<IPostgresConverterRepository>().GetConverter(type);
			var result = new List<object>();
			DatabaseQueryHelper.Execute(Query, "SELECT r FROM " + Sources[type] + " r", dr => result.Add(converter.CreateInstance(dr.GetValue(0), Locator)));
			return result;
		}

		static Func<object, object> Compile(Expression body, IQuerySource source)
		{
			var item = Expression.Parameter(typeof(object), "item");
			var replaced = new SourceReplacer(source, Expression.Convert(item, source.ItemType)).Visit(body);
			return Expression.Lambda<Func<object, object>>(Expression.Convert(replaced, typeof(object)), item).Compile();
		}

		class SourceReplacer : RelinqExpressionVisitor
		{
			readonly IQuerySource Source;
			readonly Expression Replacement;

			public SourceReplacer(IQuerySource source, Expression replacement)
			{
				Source = source;
				Replacement = replacement;
			}

			protected override Expression VisitQuerySourceReference(QuerySourceReferenceExpression expression)
			{
				return expression.ReferencedQuerySource == Source ? Replacement : expression;
			}

			protected override Expression VisitSubQuery(SubQueryExpression expression)
			{
				throw new NotSupportedException("Sub-query " + expression.QueryModel + " is not supported");
			}
		}
	}
}
