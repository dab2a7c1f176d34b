/*
 * Evaluates a LINQ query tree against table storage by walking it from the innermost operator
 * outward. Visiting starts in the constructor. For each Queryable call, the source argument is
 * visited first, and then a handler built for this operator takes the Data and continuation token
 * left by the previous handler and produces new ones. For source.Where(p).Take(5), the Where
 * handler runs with Data still null and the Take handler receives its result. After construction,
 * Data and ContinuationToken hold the outermost operator's output.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.WindowsAzure.StorageClient;
using SellaDor.StorageClientExtensions.Helpers;
using SellaDor.StorageClientExtensions.QueryHandlers;

namespace SellaDor.StorageClientExtensions
{
    internal class XTableServiceVisitor : ExpressionVisitor
    {
        private object _data;
        private Expression _expression;
        private TableServiceContext _context;
        private JoinOption _joinOption;
        private ContinuationToken _continuationToken;

        public XTableServiceVisitor(TableServiceContext context, Expression expression, JoinOption joinOption, ContinuationToken continuationToken)
        {
            Context = context;
            Expression = expression;
            JoinOption = joinOption;
            ContinuationToken = continuationToken;
            Visit(expression);
 
        }

        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
              // Calls declared outside Queryable are neither handled nor descended into, because m
              // is returned without visiting its arguments.
              if (m.Method.DeclaringType == typeof(Queryable))
              {
                  this.Visit(m.Arguments[0]);

                  QueryHandler queryHandler;

                  switch (m.Method.Name)
                  {
                      case "Where":
                          queryHandler = GetWhereHandler(m);
                          break;
                      case "Select":
                          queryHandler = GetSelectHandler(m);
                          break;
                      case "Join":
                          queryHandler = GetJoinHandler(m);
                          break;
                      case "First":
                          queryHandler = GetFirstHandler(m, false);
                          break;
                      case "FirstOrDefault":
                          queryHandler = GetFirstHandler(m, true);
                          break;
                      case "Take":
                          queryHandler = GetTakeHandler(m);
                          break;
                      default:
                          // An unsupported operator fails here, after the operators beneath it
                          // have already been handled, and some of those may already have queried
                          // storage.
                          throw new ApplicationException("Method '" + m.Method.Name + "' not supported by XTableServiceContext.");
                  }

                  this.Data = queryHandler.Data;
                  this.ContinuationToken = queryHandler.ContinuationToken;

               }
              return m;
        }

        private QueryHandler GetWhereHandler(MethodCallExpression m)
        {
            // Handlers are created by reflection because their generic arguments are known only
            // from the tree at run time. Each argument array must match the handler constructor's
            // parameter order, and an exception thrown by a constructor arrives wrapped in
            // TargetInvocationException.
            Type t = TypeSystem.GetElementType(m.Arguments[0].Type);
            Type handlerType = typeof(WhereQueryHandler<>).MakeGenericType(new Type[] { t });
            return (QueryHandler)Activator.CreateInstance(handlerType, new object[] { Context, m, Data, ContinuationToken });
        }

        private QueryHandler GetSelectHandler(MethodCallExpression m)
        {
            Type t = TypeSystem.GetElementType(m.Arguments[0].Type);
            UnaryExpression unaryExpr = (UnaryExpression)m.Arguments[1];
            Expression operand = unaryExpr.Operand;
            // The operand is the selector lambda, whose Type is the delegate Func<T, U>, so
            // generic argument 1 is the projected type.
            Type selType = operand.Type.GetGenericArguments()[1];
            Type handlerType = typeof(SelectQueryHandler<,>).MakeGenericType(new Type[] { t, selType });
            return (QueryHandler)Activator.CreateInstance(handlerType, new object[] { Context, Expression, m, Data, ContinuationToken });
        }

        private QueryHandler GetJoinHandler(MethodCallExpression m)
        {
            Type outerType = TypeSystem.GetElementType(m.Arguments[0].Type);
            Type innerType = TypeSystem.GetElementType(m.Arguments[1].Type);
            UnaryExpression outerKeyExpr = (UnaryExpression)m.Arguments[2];
            Expression outerKeySelector = outerKeyExpr.Operand;
            // The outer key type V comes from Func<T, V> and the result type W from Func<T, U, W>.
            // The handler reads the inner key as Func<U, V> with the same V.
            Type outerKeyType = outerKeySelector.Type.GetGenericArguments()[1];
            UnaryExpression resultSelectorExpr = (UnaryExpression)m.Arguments[4];
            Expression resultSelector = resultSelectorExpr.Operand;
            Type resultType = resultSelector.Type.GetGenericArguments()[2];
            Type handlerType = typeof(JoinQueryHandler<,,,>).MakeGenericType(new Type[] { outerType, innerType, outerKeyType, resultType });
            // Only the join handler receives JoinOption, which reaches the visitor from the
            // provider.
            return (QueryHandler)Activator.CreateInstance(handlerType, new object[] { Context, Expression, m, Data, JoinOption, ContinuationToken });
        }

        private QueryHandler GetFirstHandler(MethodCallExpression m, bool allowDefault)
        {
            Type t = TypeSystem.GetElementType(m.Arguments[0].Type);
            Type handlerType = typeof(FirstQueryHandler<>).MakeGenericType(new Type[] { t });
            return (QueryHandler)Activator.CreateInstance(handlerType, new object[] { Data, ContinuationToken, allowDefault });
        }

        private QueryHandler GetTakeHandler(MethodCallExpression m)
        {
            Type t = TypeSystem.GetElementType(m.Arguments[0].Type);
            Type handlerType = typeof(TakeQueryHandler<>).MakeGenericType(new Type[] { t });
            return (QueryHandler)Activator.CreateInstance(handlerType, new object[] { m, Data, ContinuationToken });
        }


        private object GetPropertyValue(object src, string propName)
        {
            return src.GetType().GetProperty(propName).GetValue(src, null);
        }

        /// <summary>
        ///   Gets the query data.
        /// </summary>
        /// <value>The query data.</value>
        public object Data
        {
            // Holds the last handler's result: a queryable after Select, Join or Take, or a single
            // element after First or FirstOrDefault. It stays null if the tree has no Queryable
            // call.
            get { return _data; }
            private set { _data = value; }
        }

        /// <summary>
        ///   Gets the expression.
        /// </summary>
        /// <value>The expression.</value>
        public Expression Expression
        {
            get { return _expression; }
            private set { _expression = value; }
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

        /// <summary>
        /// Passed into each handler and replaced by that handler's token, so the final value comes
        /// from the outermost handler; the join handler takes it from the outer query's response.
        /// </summary>
        public ContinuationToken ContinuationToken
        {
            get { return _continuationToken; }
            set { _continuationToken = value; }
        }
    }
}
