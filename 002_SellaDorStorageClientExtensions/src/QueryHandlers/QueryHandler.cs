/*
 * Each query handler turns one LINQ operator into work on an IQueryable, passing the partial query
 * along in Data together with a continuation token. When there is no earlier data, Where and
 * Select start a new table query from the context, reading the set name from the call's constant
 * source. Take and First act only on data already built. Select is the step that runs the request:
 * for a service query it appends paging options and any limit, executes the query, records the
 * response's token, and applies the projection to the returned list.
 */
using System;
using System.Linq;
using SellaDor.StorageClientExtensions;
using System.Linq.Expressions;
using System.Data.Services.Client;

namespace SellaDor.StorageClientExtensions.QueryHandlers
{
	#region Query Handler

	internal abstract class QueryHandler
	{
		#region Properties

		/// <summary>
		/// Gets the data being passed between each expression evaluation.
		/// </summary>
		/// <value>
		/// The data.
		/// </value>
		public object Data { get; protected set; }
		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="QueryHandler"/> class.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="continuationToken">The continuation token.</param>
		public QueryHandler(object data, ContinuationToken continuationToken)
		{
			Data = data;
			this.ContinuationToken = continuationToken;
		}
		#endregion

		#region Expression Helpers

		/// <summary>
		/// Gets the expression from a lambda (unary) expression.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="expr">The expr.</param>
		/// <returns></returns>
		protected T GetExprFromUnary<T>(Expression expr) where T: Expression
		{
			// Call arguments hold lambdas wrapped in a quote node, so the lambda is the unary
			// operand; any other node type makes the cast throw InvalidCastException.
			return (T)((UnaryExpression)expr).Operand;
		}

		/// <summary>
		/// Gets a constant value from a constant expression.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="expr">The expr.</param>
		/// <returns></returns>
		protected T GetValueFromConstant<T>(Expression expr)
		{
			return (T)((ConstantExpression)expr).Value;
		}
		#endregion

		#region ContinuationToken

		/// <summary>
		/// Gets or sets the continuation token.
		/// </summary>
		/// <value>
		/// The continuation token.
		/// </value>
		public ContinuationToken ContinuationToken
		{
			get;
			protected set;
		} 
		#endregion
}
	#endregion

	#region Where Query Handler

	internal class WhereQueryHandler<T> : QueryHandler
	{
		public WhereQueryHandler(Microsoft.WindowsAzure.StorageClient.TableServiceContext context, MethodCallExpression m, IQueryable<T> data, ContinuationToken continuationToken)
			: base(data, continuationToken)
		{
			var query = data;
			if (data == null)
			{
				// With no prior data, the call's source argument is the constant table query, and
				// its EntitySetName picks the table to query.
				var arg = GetValueFromConstant<IXTableServiceQuery>(m.Arguments[0]);
				var setName = arg.EntitySetName;

				query = context.CreateQuery<T>(setName);
			}

			var expr = GetExprFromUnary<Expression<Func<T, bool>>>(m.Arguments[1]);

			Data = query.Where(expr);
		}
	}
	#endregion

	#region Take Query Handler

	internal class TakeQueryHandler<T> : QueryHandler
	{
		public TakeQueryHandler(MethodCallExpression m, IQueryable<T> data, ContinuationToken continuationToken)
			: base(data, continuationToken)
		{
			// With no earlier query there is nothing to limit, so Data stays null as set by the
			// base constructor.
			if (data != null)
			{
				ConstantExpression takeExpr = (ConstantExpression)m.Arguments[1];
				var takeAmount = (int)takeExpr.Value;
				Data = data.Take(takeAmount);
			}
		}
	}
	#endregion

	#region First Query Handler

	internal class FirstQueryHandler<T> : QueryHandler
	{
		public FirstQueryHandler(IQueryable<T> data, ContinuationToken continuationToken, bool allowDefault)
			: base(data, continuationToken)
		{
			if (data != null)
			{
				// Both forms run the query at once; First throws InvalidOperationException on an
				// empty result, while FirstOrDefault returns default(T), such as null for an
				// entity class.
				if (allowDefault)
				{
					Data = data.FirstOrDefault();
				}
				else
				{
					Data = data.First();
				}
			}
		}
	}
	#endregion

	#region Select Query Handler

	internal class SelectQueryHandler<T, U> : QueryHandler
	{
		public SelectQueryHandler(Microsoft.WindowsAzure.StorageClient.TableServiceContext context, Expression e, MethodCallExpression m, IQueryable<T> data, ContinuationToken continuationToken)
			: base(data, continuationToken)
		{
			IQueryable<T> query = data;

			if (data == null)
			{
				var arg = GetValueFromConstant<IXTableServiceQuery>(m.Arguments[0]);
				var setName = arg.EntitySetName;

				var q = context.CreateQuery<T>(setName);

				ParameterExpression x = Expression.Parameter(typeof(T), "x");

				// An identity projection x => x is applied over the new table query before the
				// type check below.
				query = q.Select(Expression.Lambda<Func<T, T>>(x, x));
			}

			// Only a query whose run-time type derives from DataServiceQuery<T> is sent to the
			// service here; otherwise the incoming token is kept and the projection runs on the
			// query as it is.
			if (query.GetType().IsSubclassOf(typeof(DataServiceQuery<T>)))
			{
				var q = Helpers.SuffixQuery.SuffixExtras<T>(e, (DataServiceQuery<T>)query, continuationToken);

				var response = ((QueryOperationResponse<T>)q.Execute());

				// Replaces the token received in the constructor with the one read from this
				// response, so the caller can fetch the next page.
				this.ContinuationToken = ContinuationToken.GetFromQueryResponse<T>(response);

				// Turning the response into a list lets the projection to U run in memory; for
				// example, Select(e => e.Name) after Take(10) fetches at most ten entities and
				// then picks the names locally.
				query = response.ToList().AsQueryable<T>();
			}

			var expr = GetExprFromUnary<Expression<Func<T, U>>>(m.Arguments[1]);
			
			Data = query.Select(expr);
		}
	}
	#endregion
}
