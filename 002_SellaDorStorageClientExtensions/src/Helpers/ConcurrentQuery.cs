using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;

namespace SellaDor.StorageClientExtensions.Helpers
{
    /// <summary>
    ///   Collects table queries and runs them all at once.
    /// </summary>
    internal class ConcurrentQuery<T>
    {
        private readonly List<DataServiceQuery<T>> queries = new List<DataServiceQuery<T>>();

        public void AddQuery(IQueryable<T> query)
        {
            queries.Add((DataServiceQuery<T>)query);
        }

        /// <summary>
        ///   Sends every query before waiting for any (EndExecute waits), and returns the entities of all.
        /// </summary>
        public IEnumerable<T> Execute()
        {
            List<IAsyncResult> pending = queries.Select(q => q.BeginExecute(null, null)).ToList();
            return queries.Zip(pending, (q, r) => q.EndExecute(r)).SelectMany(entities => entities).ToList();
        }
    }
}
