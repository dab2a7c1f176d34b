using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Microsoft.WindowsAzure.StorageClient;
using System.Collections;
using System.Data.Services.Client;
using System.Reflection;

namespace SellaDor.StorageClientExtensions
{
    /// <summary>
    /// An implementation of a LINQ query provider targeting Azure table storage.
    /// </summary>
    internal class XTableServiceQueryProvider : IQueryProvider
    {
        private TableServiceContext _context;
        private JoinOption _joinOption;
        private ContinuationToken _continuationToken;

        /// <summary>
        /// Initializes a new instance of the <see cref="XTableServiceQueryProvider" /> class.
        /// </summary>
        /// <param name="context">The source.</param>
        /// <param name="joinOption">The join option.</param>
        public XTableServiceQueryProvider(TableServiceContext context, JoinOption joinOption)
        {
            Context = context;
            JoinOption = joinOption;
        }

        #region IQueryProvider Members

        public IQueryable<T> CreateQuery<T>(Expression expression)
        {
            return new XTableServiceQuery<T>(this, expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            Type elementType = TypeSystem.GetElementType(expression.Type);
            try
            {
                return (IQueryable)Activator.CreateInstance(typeof(XTableServiceQuery<>).MakeGenericType(elementType), new object[] { this, expression });
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                throw tie.InnerException;
            }
        }

        internal XTableServiceQuery<TElement> CreateQuery<TElement>(IQueryable<TElement> source, Expression expression)
        {
            return new XTableServiceQuery<TElement>(source.Provider as XTableServiceQueryProvider, expression);
        }

        IQueryable IQueryProvider.CreateQuery(Expression expression)
        {
            Type elementType = TypeSystem.GetElementType(expression.Type);

            try
            {
                return (IQueryable)Activator.CreateInstance(typeof(XTableServiceQuery<>).MakeGenericType(elementType), new object[] { this, expression });
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                throw tie.InnerException;
            }
        }

        /// <summary>
        /// Executes the expression tree that is passed to it.
        /// </summary>
        /// <typeparam name="TResult">The type of the T result.</typeparam>
        /// <param name="expression">An expression tree that represents a LINQ query.</param>
        /// <returns>
        /// The value that results from executing the specified query.
        /// </returns>
        public TResult Execute<TResult>(Expression expression)
        {
            Type elementType = TypeSystem.GetElementType(expression.Type);

            // Create an IEnumerable<ElementType>
            Type ienType = typeof(IEnumerable<>).MakeGenericType(elementType);

            // And an IQueryable<ElementType>
            Type iqrType = typeof(IQueryable<>).MakeGenericType(elementType);

            // Is TResult IEnumerable<ElementType>, or is it IQueryable<ElementType>?
            Type executeType = typeof(TResult);
            if (ienType.IsSubclassOf(executeType) || ienType == executeType)
            {
                // It's IEnumerable<ElementType>
                // Convert the XTableServiceContext response to IEnumerable<ElementType>
                XTableServiceVisitor visitor = new XTableServiceVisitor(Context, expression, JoinOption, ContinuationToken); 

                // ... and return it
                return (TResult)visitor.Data;
            }
            else if (iqrType.IsSubclassOf(executeType) || iqrType == executeType)
            {
                // It's IQueryable<ElementType>
                XTableServiceVisitor visitor = new XTableServiceVisitor(Context, expression, JoinOption, ContinuationToken);
                return (TResult)visitor.Data;
            }
            else return default(TResult);
        }

        object IQueryProvider.Execute(Expression expression)
        {
            try
            {
                Type execType = typeof(IQueryable);

                if (execType.IsSubclassOf(expression.Type) || execType == expression.Type)
                {
                    XTableServiceVisitor visitor = new XTableServiceVisitor(Context, expression, JoinOption, ContinuationToken); 
                    return visitor.Data;
                }
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                throw tie.InnerException;
            }
            catch (TargetParameterCountException tpce)
            {
                throw tpce.InnerException;
            }

            return null;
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

        public JoinOption JoinOption
        {
            get { return _joinOption; }
            set { _joinOption = value; }
        }

        #endregion

        public ContinuationToken ContinuationToken
        {
            get { return _continuationToken; }
            set { _continuationToken = value; }
        }
    }
}
