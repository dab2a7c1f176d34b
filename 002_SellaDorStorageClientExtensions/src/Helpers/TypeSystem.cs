using System;
using System.Collections.Generic;
using System.Linq;

namespace SellaDor.StorageClientExtensions.Helpers
{
    internal static class TypeSystem
    {
        /// <summary>
        ///   Gets the element type of a sequence type, such as Order for IQueryable&lt;Order&gt;; any other type is its own.
        /// </summary>
        public static Type GetElementType(Type sequenceType)
        {
            Type enumerable = new[] { sequenceType }.Concat(sequenceType.GetInterfaces())
                .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? sequenceType : enumerable.GetGenericArguments()[0];
        }
    }
}
