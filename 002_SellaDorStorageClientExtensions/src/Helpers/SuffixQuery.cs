/*
 * Rebuilds parts of a LINQ call chain onto a DataServiceQuery so the service receives them:
 * SuffixWhere adds every filter, and SuffixExtras adds paging options plus a row limit. Both search
 * the chain with FindMethodCall, which follows each call's source argument from the outermost
 * operator inward.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Services.Client;
using SellaDor.StorageClientExtensions;
using SellaDor.StorageClientExtensions.Helpers;

namespace SellaDor.StorageClientExtensions.Helpers
{
	internal class SuffixQuery
	{
		public static DataServiceQuery<T> SuffixWhere<T>(Expression baseExpression, DataServiceQuery<T> data)
		{
			var methodExpr = FindMethodCall(baseExpression, new string[] { "Where" });
			if (methodExpr == null)
				return data;

			var unary = (UnaryExpression)methodExpr.Arguments[1];
			var instanceType = unary.Operand.Type.GetGenericArguments()[0];

			Expression<Func<T, bool>> result = null;

			// When the lambda's parameter type differs from T, a WhereConverter<,> closed over
			// both types rewrites the predicate before it is applied.
			if (instanceType == typeof(T))
			{
				result = (Expression<Func<T, bool>>)unary.Operand;
			}
			else
			{
				// get our converter
				var converterType = typeof(WhereConverter<,>).MakeGenericType(new Type[] { instanceType, typeof(T) });

				var converter = (IWhereConverter)Activator.CreateInstance(converterType);

				// convert
				result = (Expression<Func<T, bool>>)converter.ConvertExpression(unary.Operand);
			}

			// apply the where, then every Where further in the chain
			if (result != null)
			{
				data = (DataServiceQuery<T>)data.Where(result);
			}

			return SuffixWhere(methodExpr.Arguments[0], data);
		}

		public static DataServiceQuery<T> SuffixExtras<T>(Expression baseExpression, DataServiceQuery<T> data, ContinuationToken continuationToken)
		{
			if (continuationToken != null)
			{
				// The token's keys are sent as the NextPartitionKey and NextRowKey options, which
				// make the table service resume after the previous page.
				data = data.AddQueryOption("NextPartitionKey", continuationToken.NextPartitionKey);
				data = data.AddQueryOption("NextRowKey", continuationToken.NextRowKey);
			}

			var methodExpr = FindMethodCall(baseExpression, new string[] { "First", "FirstOrDefault", "Take" });
			if (methodExpr == null)
				return data;

			switch (methodExpr.Method.Name)
			{
				case "First":
				case "FirstOrDefault":
					// First and FirstOrDefault need only one row, so the request is limited to
					// one.
					return (DataServiceQuery<T>)data.Take(1);
				default:
					var arg = (ConstantExpression)methodExpr.Arguments[1];

					var amount = (int)arg.Value;
					return (DataServiceQuery<T>)data.Take(amount);
			}
		}

		private static MethodCallExpression FindMethodCall(Expression expression, string[] names)
		{
			MethodCallExpression result = null;

			if (expression.NodeType == ExpressionType.Call)
			{
				MethodCallExpression m = (MethodCallExpression)expression;
				// The outermost match wins: in q.Where(p).Take(5).Select(s), a search for Take
				// stops at Take(5) without visiting Where.
				if (names.FirstOrDefault(x => x == m.Method.Name) != null)
				{
					result = m;
				}
				else
				{
					result = FindMethodCall(m.Arguments[0], names);
				}
			}

			// A chain that ends in a non-call node, such as the constant table query, yields null
			// when no name matched.
			return result;
		}
	}
}
