/*
 * Applies Take to the preceding operator's data. The count must appear in the tree as an int
 * constant, as in Take(5), for the casts to succeed.
 */
using System.Linq;
using System.Linq.Expressions;

namespace SellaDor.StorageClientExtensions.QueryHandlers
{
    internal class TakeQueryHandler<T> : QueryHandler
    {
        public TakeQueryHandler(MethodCallExpression m, IQueryable<T> data, ContinuationToken continuationToken)
            : base(data, continuationToken)
        {
            ConstantExpression constExpr = (ConstantExpression)m.Arguments[1];
            int takeValue = (int)constExpr.Value;
            Data = data.Take(takeValue);
        }
    }
}
