using System.Linq.Expressions;

namespace SellaDor.StorageClientExtensions.Helpers
{
    /// <summary>
    ///   Rewrites a where lambda over one element type into one over another.
    /// </summary>
    internal interface IWhereConverter
    {
        Expression ConvertExpression(Expression sourceExpression);
    }
}
