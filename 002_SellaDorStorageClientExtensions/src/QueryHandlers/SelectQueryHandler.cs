/*
 * Applies the quoted selector from the Select call to the preceding operator's data.
 * Queryable.Select only composes the query, so nothing runs until the result is enumerated.
 */
using System;
using System.Linq;
using Microsoft.WindowsAzure.StorageClient;
using System.Linq.Expressions;

namespace SellaDor.StorageClientExtensions.QueryHandlers
{
    internal class SelectQueryHandler<T, U> : QueryHandler
    {
        public SelectQueryHandler(TableServiceContext context, Expression e, MethodCallExpression m, IQueryable<T> data, ContinuationToken continuationToken)
            : base(data, continuationToken)
        {
             Expression<Func<T, U>> selExp = GetExprFromUnary<Expression<Func<T, U>>>(m.Arguments[1]);
             Data = data.Select(selExp);
        }
    }
}
