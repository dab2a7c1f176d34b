/*
 * Runs a LINQ Join whose two sides are table entity sets by fetching the entities it needs from
 * table storage and then joining them in memory with Queryable.Join. The constructor takes the
 * outer key, inner key and result selectors out of the Join call and picks a strategy by
 * JoinOption. The unique path runs the outer query first and then asks for the inner entities that
 * match each distinct outer key, in batches. The all path starts the outer and inner queries
 * asynchronously and waits for both. In each path the outer response's continuation token replaces
 * the handler's token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.StorageClient;
using System.Linq.Expressions;
using System.Data.Services.Client;
using System.Threading;
using System.Reflection;
using SellaDor.StorageClientExtensions.Helpers;

namespace SellaDor.StorageClientExtensions.QueryHandlers
{
    internal class JoinQueryHandler<T, U, V, W> : QueryHandler
    {
        /// <summary>
        /// Longest time GetWithAllInnerEntities waits for both asynchronous queries before it
        /// throws TimeoutException.
        /// </summary>
        const int timeoutMilliseconds = 10000;
        /// <summary>
        /// Most key comparisons that are OR'd into one inner filter. With single-field keys, 15
        /// distinct keys share one query and the 16th starts a new batch. With two-field keys, 7
        /// fit and the 8th starts a new batch.
        /// </summary>
        const int maxTableServiceFilterParams = 15;
        /// <summary>
        /// This state is shared between GetWithAllInnerEntities and the two completion callbacks,
        /// which may run on other threads; autoEvent also serves as their lock object.
        /// </summary>
        IQueryable<T> outerData;
        IQueryable<U> innerData;
        AutoResetEvent autoEvent;
        Exception error;

        public JoinQueryHandler(TableServiceContext context, Expression e, MethodCallExpression m, IQueryable<T> data, JoinOption joinOption, ContinuationToken continuationToken)
            : base(data, continuationToken)
        {
            // Join's arguments are outer source, inner source, outer key, inner key and result
            // selector, so indexes 2 to 4 hold the quoted lambdas.
            Expression<Func<T, V>> outerKey = GetExprFromUnary<Expression<Func<T, V>>>(m.Arguments[2]);
            Expression<Func<U, V>> innerKey = GetExprFromUnary<Expression<Func<U, V>>>(m.Arguments[3]);
            Expression<Func<T, U, W>> resultSelector = GetExprFromUnary<Expression<Func<T, U, W>>>(m.Arguments[4]);

            switch (joinOption)
            {
                case JoinOption.AllInnerEntities:
                    Data = GetWithAllInnerEntities(context, e, m, data, outerKey, innerKey, resultSelector);
                    break;
                case JoinOption.UniqueInnerEntities:
                    Data = GetWithUniqueInnerEntities(context, e, m, data, outerKey, innerKey, resultSelector);
                    break;
            }
        }

        private IQueryable GetWithUniqueInnerEntities(TableServiceContext context, Expression e, MethodCallExpression m, IQueryable<T> data, Expression<Func<T, V>> outerKey, Expression<Func<U, V>> innerKey, Expression<Func<T, U, W>> resultSelector)
        {
             // 1. execute external query
            IQueryable<T> outerData = data;
            // Data is null when the Join is the innermost operator. The outer side is then built
            // from the entity set named by Join's first argument, projected by identity, and
            // passed through SuffixQuery.SuffixWhere and SuffixExtras with the current token.
            if (outerData == null)
            {
                string entitySetName = GetValueFromConstant<IXTableServiceQuery>(m.Arguments[0]).EntitySetName;
                DataServiceQuery<T> q = context.CreateQuery<T>(entitySetName);
                ParameterExpression x = Expression.Parameter(typeof(T), "x");
                q = (DataServiceQuery<T>)Queryable.Select(q, Expression.Lambda<Func<T, T>>(x, x));
                q = SuffixQuery.SuffixWhere(e, q);
                q = SuffixQuery.SuffixExtras<T>(e, q, ContinuationToken);

                outerData = q;
            }

            // A service query is executed here and copied into a list, so the grouping and the
            // join below run in memory. Its continuation token, which is null unless the response
            // carries both next-key headers, replaces the handler's token.
            if (outerData.GetType().IsSubclassOf(typeof(DataServiceQuery<T>)))
            {

                DataServiceQuery<T> q = (DataServiceQuery<T>)outerData;
                QueryOperationResponse<T> response = (QueryOperationResponse<T>)q.Execute();
                outerData = response.ToList().AsQueryable();
                this.ContinuationToken = ContinuationToken.GetFromQueryResponse(response);
            }

            // 2. ok... let's find out every unique outerKey value in the outerData. Group by them.
            IQueryable<IGrouping<V, T>> groups = Queryable.GroupBy(outerData, outerKey);

            // 3. execute inner query for each of those unique keys. Each inner query will consist of one field OR'd multiple times
            string entitySetNameInner = GetValueFromConstant<IXTableServiceQuery>(m.Arguments[1]).EntitySetName;
            // Collects one inner query per batch of keys; its Execute hands back their entities as
            // one sequence.
            ConcurrentQuery<U> concurrentQuery = new ConcurrentQuery<U>();

            BinaryExpression basePredicate = null;
            // paramCount is the number of field comparisons for the current key; paramTotal is the
            // number already in basePredicate plus the current key's.
            int paramCount = 0, paramTotal = 0;

            foreach (IGrouping<V, T> g in groups)
            {
                BinaryExpression curExp = BuildEqFuncFor<U>(innerKey.Body, g.Key, out paramCount);
                paramTotal += paramCount;
                // When adding this key passes the limit, the predicate built so far is queued as
                // its own query and this key starts the next batch with its own count.
                if (paramTotal > maxTableServiceFilterParams)
                {
                     concurrentQuery.AddQuery(context.CreateQuery<U>(entitySetNameInner).Where(BinaryToLambda<U>(basePredicate, innerKey.Parameters[0])));
                    basePredicate = curExp;
                    paramTotal = paramCount;
                }
                else
                {
                    // Otherwise the key's comparison is OR'd in, for example (t.A == 1) Or (t.A ==
                    // 2).
                    if (basePredicate == null) basePredicate = curExp;
                    else {
                    basePredicate = Expression.Or(basePredicate, curExp);
                }
                }
            }

            // with no outer entities there is nothing to look up
            if (basePredicate != null) concurrentQuery.AddQuery(context.CreateQuery<U>(entitySetNameInner).Where(BinaryToLambda<U>(basePredicate, innerKey.Parameters[0])));

            // ok... now we have our list of inner entities
            IEnumerable<U> innerData = concurrentQuery.Execute();

            // Inner entities whose key matches no outer key were never fetched. Queryable.Join is
            // an inner join, so outer entities without a match are dropped.
            return Queryable.Join(outerData, innerData, outerKey, innerKey, resultSelector);
        }

        private IQueryable GetWithAllInnerEntities(TableServiceContext context, Expression e, MethodCallExpression m, IQueryable<T> data, Expression<Func<T, V>> outerKey, Expression<Func<U, V>> innerKey, Expression<Func<T, U, W>> resultSelector)
        {
             // 1. execute external query
            this.outerData = data;
            // innerData must be null before the inner query starts, so that the outer callback
            // cannot signal before an inner result exists.
            this.innerData = null;
            // The event starts unsignalled and is set once: when both results are stored, or when
            // a callback fails.
            this.autoEvent = new AutoResetEvent(false);

            if (this.outerData == null)
            {
                string entitySetNameOuter = GetValueFromConstant<IXTableServiceQuery>(m.Arguments[0]).EntitySetName;
                DataServiceQuery<T> q = context.CreateQuery<T>(entitySetNameOuter);
                ParameterExpression x = Expression.Parameter(typeof(T), "x");
                q = (DataServiceQuery<T>)Queryable.Select(q, Expression.Lambda<Func<T, T>>(x, x));
                q = SuffixQuery.SuffixWhere(e, q);
                q = SuffixQuery.SuffixExtras<T>(e, q, ContinuationToken);

                // The query is passed as the async state so that SetOuterData can call EndExecute
                // on it.
                q.BeginExecute(SetOuterData, q);
            }
            else if (data is DataServiceQuery<T>)
            {
                // a query built before the join, such as a Where, runs at once with the inner one
                this.outerData = null;
                ((DataServiceQuery<T>)data).BeginExecute(SetOuterData, data);
            }
            else
            {
                // An in-memory outer source needs no query. Only SetInnerData signals, and it does
                // so as soon as it stores its result because outerData is already set.
                this.outerData = data;
            }

            // 3. build query for every inner item
            string entitySetNameInner = GetValueFromConstant<IXTableServiceQuery>(m.Arguments[1]).EntitySetName;
            int paramCount;
            DataServiceQuery<U> innerQuery = context.CreateQuery<U>(entitySetNameInner);
            // Here the value is the outer key expression itself. When both keys are anonymous,
            // constant members of the outer key become equality filters on the inner query, while
            // members that read the outer entity give no filter. A single-member outer key that
            // reads the entity gives no filter at all, so every inner entity is fetched.
            BinaryExpression be = BuildEqFuncFor<U>(innerKey.Body, outerKey.Body, out paramCount);
            if (be != null)
            {
                innerQuery = (DataServiceQuery<U>)Queryable.Where(innerQuery, BinaryToLambda<U>(be, innerKey.Parameters[0]));
            }
            innerQuery.BeginExecute(SetInnerData, innerQuery);

            // wait until both queries have finished, or one has failed, before continuing.
            if (!this.autoEvent.WaitOne(timeoutMilliseconds, false))
            {
                throw new TimeoutException("The join's queries did not finish within " + timeoutMilliseconds + " ms.");
            }
            if (this.error != null)
            {
                throw this.error;
            }

            // Both sides are in memory by now, so the key selectors and the result selector are
            // evaluated locally.
            return Queryable.Join(this.outerData, this.innerData, outerKey, innerKey, resultSelector);
        }

        private void SetOuterData(IAsyncResult result)
        {
            DataServiceQuery<T> q = (result.AsyncState as DataServiceQuery<T>);
            try
            {
                QueryOperationResponse<T> response = (QueryOperationResponse<T>)q.EndExecute(result);
                // The store and the check of the other side happen under one lock, so exactly one
                // of two successful callbacks sees both results and sets the event.
                lock (this.autoEvent)
                {
                    this.outerData = response.AsQueryable();
                    this.ContinuationToken = ContinuationToken.GetFromQueryResponse(response);

                    if (this.innerData != null)
                    {
                        this.autoEvent.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                // handed to the waiting thread, which throws it
                this.error = ex;
                this.autoEvent.Set();
            }
        }

        private void SetInnerData(IAsyncResult result)
        {
            DataServiceQuery<U> q = (result.AsyncState as DataServiceQuery<U>);
            try
            {
                // AsQueryable returns a non-null object even for an empty result, so an empty
                // inner side still counts as arrived.
                IQueryable<U> data = q.EndExecute(result).AsQueryable();
                lock (this.autoEvent)
                {
                    this.innerData = data;

                    if (this.outerData != null)
                    {
                        this.autoEvent.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                this.error = ex;
                this.autoEvent.Set();
            }
        }

        /// <summary>
        /// Builds an equality predicate that matches the inner key expression prop against val. For
        /// an anonymous key, each constructor argument is compared with the value in the same
        /// position. Those values are taken from val's arguments when val is a NewExpression, or
        /// from its public properties otherwise. The comparisons are ANDed and counted. For
        /// example, key { A = 1, B = "x" } against new { A = u.A, B = u.B } gives (u.A == 1) And
        /// (u.B == "x") with paramCount 2.
        /// </summary>
        private static BinaryExpression BuildEqFuncFor<T>(Expression prop, object val, out int paramCount)
        {
            BinaryExpression basePredicate = null;

            paramCount = 0;

            if (prop.GetType() == typeof(NewExpression))
            {
                NewExpression ne = (NewExpression)prop;

                object[] propVals;
                if (val.GetType() == typeof(NewExpression))
                { // ok.. this is an actual a new expression (so it was NOT null)
                    NewExpression nVal = (NewExpression)val;
                    propVals = nVal.Arguments.ToArray();
                }
                else
                {
                    propVals = val.GetType().GetProperties().Select(p => p.GetValue(val, null)).ToArray();
                }

                for (int i = 0; i < ne.Arguments.Count; i++)
                {
                    Expression branch = ne.Arguments[i];
                    object value = propVals[i];
                    BinaryExpression be = GetExpressionFromValue(branch, value);
                    if (be != null)
                    {
                        if (basePredicate == null)
                        {
                            basePredicate = be;
                        }
                        else
                        {
                            basePredicate = Expression.And(basePredicate, be);
                        }
                        paramCount++;
                    }
                }
            }
            else
            {
                basePredicate = GetExpressionFromValue(prop, val);
                // A plain key counts as one comparison even when GetExpressionFromValue returns
                // null.
                paramCount++;
            }

            return basePredicate;
        }

        private Expression<Func<T0, bool>> BinaryToLambda<T0>(BinaryExpression be, ParameterExpression pe)
        {
            return Expression.Lambda<Func<T0, bool>>(be, pe);
        }

        /// <summary>
        /// Returns null when value is a MemberExpression, which drops comparisons against the outer
        /// entity's members. A ConstantExpression is unwrapped to its value, and any other object
        /// is used directly as the constant.
        /// </summary>
        private static BinaryExpression GetExpressionFromValue(Expression exp, object value)
        {   // FYI : Table storage does NOT support string.equals(string) :(
            BinaryExpression be = null;
            Type valType = value.GetType();
            if (!(value is MemberExpression))
            {
                if (valType == typeof(ConstantExpression))
                {
                    ConstantExpression val = (ConstantExpression)value;
                    value = val.Value;
                }

                be = Expression.Equal(exp, Expression.Constant(value));
            }
            return be;
        }
    }
}
