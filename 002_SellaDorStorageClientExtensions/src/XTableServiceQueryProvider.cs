/*
 * Serves as the LINQ provider behind table queries. CreateQuery wraps each new expression tree in
 * an XTableServiceQuery bound back to this provider. Execute hands a finished tree to an
 * XTableServiceVisitor together with the context, join option and stored continuation token. The
 * visitor's Data becomes the result and its token replaces the provider's, so repeated executions
 * through one provider carry the paging position from one call to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.WindowsAzure.StorageClient;
using System.Data.Services.Client;
using System.Reflection;
using SellaDor.StorageClientExtensions.Helpers;
using SellaDor.StorageClientExtensions.QueryHandlers;

namespace SellaDor.StorageClientExtensions
{
	/// <summary>
	/// A Microsoft.WindowsAzure.StorageClient implementation of the IQueryProvider interface.
	/// </summary>
	public class XTableServiceQueryProvider : IQueryProvider
	{
		/// <summary>
		/// Gets or sets the context used during the query process.
		/// </summary>
		/// <value>
		/// The context.
		/// </value>
		public TableServiceContext Context { get; private set; }

		/// <summary>
		/// Gets or sets the join option.
		/// </summary>
		/// <value>
		/// The join option.
		/// </value>
		public JoinOption JoinOption { get; set; }

		/// <summary>
		/// Gets or sets the continuation token.
		/// </summary>
		/// <value>
		/// The continuation token.
		/// </value>
		public ContinuationToken ContinuationToken { get; set; }


		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="XTableServiceQueryProvider"/> class.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="joinOption">The join option.</param>
		public XTableServiceQueryProvider(TableServiceContext context, JoinOption joinOption)
		{
			// The setter is private, so every query built by this provider uses the context given
			// here.
			this.Context = context;
			this.JoinOption = joinOption;
		}

		#endregion


		#region IQueryProvider Members

		/// <summary>
		/// Constructs an <see cref="T:System.Linq.IQueryable" /> object that can evaluate the query represented by a specified expression tree.
		/// </summary>
		/// <param name="expression">An expression tree that represents a LINQ query.</param>
		/// <returns>
		/// An <see cref="T:System.Linq.IQueryable" /> that can evaluate the query represented by the specified expression tree.
		/// </returns>
		public IQueryable CreateQuery(Expression expression)
		{
			// Finds the element type, for example Order for an expression of type
			// IQueryable<Order>, so the matching closed XTableServiceQuery<> can be built at run
			// time.
			Type type = TypeSystem.GetElementType(expression.Type);
			try
			{
				var rtype = typeof(XTableServiceQuery<>).MakeGenericType(type);
				return (IQueryable)Activator.CreateInstance(rtype, new object[] { this, expression });
			}
			catch (System.Reflection.TargetInvocationException tie)
			{
				// Activator wraps any exception from the query constructor in
				// TargetInvocationException; rethrowing the inner one lets callers see the
				// constructor's own exception type.
				throw tie.InnerException;
			}
		}

		/// <summary>
		/// Constructs an <see cref="T:System.Linq.IQueryable`1" /> object that can evaluate the query represented by a specified expression tree.
		/// </summary>
		/// <param name="expression">An expression tree that represents a LINQ query.</param>
		/// <typeparam name="TResult">The type of the elements of the <see cref="T:System.Linq.IQueryable`1" /> that is returned.</typeparam>
		/// <returns>
		/// An <see cref="T:System.Linq.IQueryable`1" /> that can evaluate the query represented by the specified expression tree.
		/// </returns>
		public IQueryable<TResult> CreateQuery<TResult>(Expression expression)
		{
			return new XTableServiceQuery<TResult>(this, expression);
		}

		/// <summary>
		/// Executes the specified expression.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="expression">The expression.</param>
		/// <returns></returns>
		public T Execute<T>(Expression expression)
		{
			// The check compares only the type's name, so it is true just for a generic
			// IEnumerable<>; IQueryable<Order> or a single Order gives false.
			bool IsEnumerable = (typeof(T).Name == "IEnumerable`1");
			return (T)Execute(expression, IsEnumerable);
		}

		/// <summary>
		/// Executes the specified expression.
		/// </summary>
		/// <param name="expression">The expression.</param>
		/// <returns></returns>
		public object Execute(Expression expression)
		{
			return Execute(expression, false);
		}

		private object Execute(Expression expression, bool IsEnumerable)
		{
			if (!IsQueryOverDataSource(expression))
				throw new InvalidProgramException("No query over the data source was specified.");

			// The stored token is passed in before the visitor runs, so a paging position kept
			// from an earlier execution applies to this one.
			XTableServiceVisitor handler;
			try
			{
				handler = new XTableServiceVisitor(this.Context, expression, this.JoinOption, this.ContinuationToken);
			}
			catch (System.Reflection.TargetInvocationException tie)
			{
				// The visitor builds each query handler through Activator, which wraps the
				// handler's own exception, such as First's InvalidOperationException.
				throw tie.InnerException;
			}

			// The stored token is always replaced with whatever the visitor leaves, including
			// null, so the next Execute on this provider continues from where this one stopped.
			this.ContinuationToken = handler.ContinuationToken;

			return handler.Data;
		}

		private bool IsQueryOverDataSource(Expression expression)
		{
			// Any method call at the root passes, such as Where or Take; a bare constant root
			// holding the table itself makes Execute throw InvalidProgramException.
			return expression is MethodCallExpression;
		}

		#endregion
	}
}
