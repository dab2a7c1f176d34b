using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.WindowsAzure.StorageClient;
using System.Data.Services.Client;

namespace SellaDor.StorageClientExtensions
{
    /// <summary>
    ///   A query over an extended TableService storage entity set. 
    /// </summary>
    /// <typeparam name="T">The type of object returned by the query.</typeparam>
    /// <remarks>
    ///   A <see cref="XTableServiceQuery{T}"/> is the extended version of <see cref="TableServiceQuery{T}"/>
    ///   mirrors the latter in deferred execution behavior.
    /// </remarks>
    public class XTableServiceQuery<T> : IOrderedQueryable<T>, IQueryable<T>, IQueryable, IXTableServiceQuery
    {
        private Expression _expression;
        private TableServiceContext _context;
        private IQueryProvider _provider;
        private string _entitySetName;
        private ContinuationToken _continuationToken;

        /// <summary>
        /// Initializes a new instance of the <see cref="XTableServiceQuery{T}"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="entitySetName">Name of the entity set.</param>
        /// <param name="joinOption">The join option.</param>
        internal XTableServiceQuery(TableServiceContext context, string entitySetName, JoinOption joinOption)
        {
            Context = context;
            Provider = new XTableServiceQueryProvider(context, joinOption);
            Expression = Expression.Constant(this);
            EntitySetName = entitySetName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XTableServiceQuery{T}"/> class.
        /// </summary>
        /// <param name="provider">The context.</param>
        /// <param name="expression">The expression.</param>
        internal XTableServiceQuery(XTableServiceQueryProvider provider, Expression expression)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");

            if (expression == null)
                throw new ArgumentNullException("expression");

            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
                throw new ArgumentOutOfRangeException("expression");

            Provider = provider;
            Expression = expression;            

        }

        #region IQueryable<T> Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Execute().GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Execute().GetEnumerator();
        }

        #endregion        


        /// <summary>
        /// Materializes query results into an enumerable collection.
        /// </summary>
        /// <returns>Enumerable collection of results.</returns>
        public IEnumerable<T> Execute()
        {
            // since the Execute<TResult>() returns IEnumerable<TResult> instead of ExecuteSegmented which returns a
            // ResultSegment, we must pass the data context into the provider && then assign the continuation token back from here
            XTableServiceQueryProvider provider = (XTableServiceQueryProvider)Provider;
            provider.ContinuationToken = ContinuationToken;
            IEnumerable<T> results = Provider.Execute<IEnumerable<T>>(Expression);

            this.ContinuationToken = provider.ContinuationToken;
            return results;
        }

        /// <summary>
        ///  Gets the type of the element(s) that are returned when the expression tree associated with the provider is executed.
        /// </summary>
        public Type ElementType { get { return typeof(T); } }

        /// <summary>
        ///   Gets the expression.
        /// </summary>
        /// <value>The expression.</value>
        public Expression Expression
        {
            get { return _expression; }
            set { _expression = value; }
        }

        /// <summary>
        ///   Gets the context.
        /// </summary>
        /// <value>The context.</value>
        public TableServiceContext Context
        {
            get { return _context; }
            private set { _context = value; }
        }

        /// <summary>
        /// Gets the query provider associated with this data source.
        /// </summary>
        public IQueryProvider Provider
        {
            get { return _provider; }
            private set { _provider = value; }
        }
   
        public string EntitySetName
        {
            get { return _entitySetName; }
            set { _entitySetName = value; }
        }

        /// <summary>
        /// Gets or sets the continuation token.
        /// </summary>
        /// <value>The continuation token.</value>
        public ContinuationToken ContinuationToken
        {
            get { return _continuationToken; }
            set { _continuationToken = value; }
        }
    }
}
