/*
 * Rewrites a predicate lambda whose body is a binary comparison so that every member read from a
 * U-typed object goes through one new parameter named t. The result is a Func<U, bool> lambda, or
 * null when any part of the tree cannot be carried over.
 */
using System;
using Microsoft.WindowsAzure.StorageClient;
using System.Linq.Expressions;

namespace SellaDor.StorageClientExtensions.Helpers
{
    internal class WhereConverter<T, U>: IWhereConverter
    {
        /// <summary>
        /// A single parameter instance is shared by every rebuilt member access, because
        /// Expression.Lambda needs the body to use the very ParameterExpression it declares.
        /// </summary>
        private readonly ParameterExpression para = Expression.Parameter(typeof(U), "t");

        public Expression ConvertExpression(Expression sourceExpression)
        {
            LambdaExpression l = (LambdaExpression)sourceExpression;
            BinaryExpression b = (BinaryExpression)l.Body;

            BinaryExpression nb = ConvertBinaryExpression(b);
            if (nb != null)
            {
                return BinaryToLambda<U>(nb);
            }
            else
            {
                return null;
            }
        }

        private BinaryExpression ConvertBinaryExpression(BinaryExpression source)
        {
            BinaryExpression nb = null;

            Expression left = ConvertBinaryPart(source.Left);
            Expression right = ConvertBinaryPart(source.Right);

            if ((left != null) && (right != null))
            {
                // Node type, lifting and operator method are copied from the source, so the
                // rebuilt comparison keeps its meaning.
                nb = Expression.MakeBinary(source.NodeType, left, right, source.IsLiftedToNull, source.Method);
            }
 
            return nb;
        }

        /// <summary>
        /// Members of a U object are rebound to para, constants are kept as they are, and nested
        /// comparisons recurse. Anything else yields null and so voids the whole predicate. For
        /// example, x =&gt; x.Age &gt; 3 &amp;&amp; x.Name == "a" becomes t =&gt; t.Age &gt; 3
        /// &amp;&amp; t.Name == "a".
        /// </summary>
        private Expression ConvertBinaryPart(Expression sourceExp)
        {
            Expression newExp = null;

            if (sourceExp is MemberExpression)
            {
                MemberExpression me = (MemberExpression)sourceExp;
                if (me.Expression.Type == typeof(U))
                {
                    newExp = Expression.MakeMemberAccess(para, me.Member);
                }
            }
            else if (sourceExp is ConstantExpression)
            {
                newExp = sourceExp;
            }
            else if (sourceExp is BinaryExpression)
            {
                newExp = ConvertBinaryExpression((BinaryExpression)sourceExp);
            }

            return newExp;
        }

        private Expression<Func<T0, bool>> BinaryToLambda<T0>(BinaryExpression be)
        {
            return Expression.Lambda<Func<T0, bool>>(be, para);
        }
    }
}
