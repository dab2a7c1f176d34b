/*
 * Runs First or FirstOrDefault on the preceding operator's data, which executes it at once. Data
 * becomes one element, or the default when allowDefault is set and the sequence is empty.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Data.Services.Client;

namespace SellaDor.StorageClientExtensions.QueryHandlers
{
    internal class FirstQueryHandler<T> : QueryHandler
    {
        public FirstQueryHandler(IQueryable<T> data, ContinuationToken continuationToken, bool allowDefault)
            : base(data, continuationToken)
        {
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
