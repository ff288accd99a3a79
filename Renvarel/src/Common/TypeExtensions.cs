/*
 * Builds a readable type name, calling itself on each generic argument so nested generics print
 * fully.
 */
using System;
using System.Linq;

namespace Renvarel.Common
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Readable type name with generic arguments, e.g. BaseHostedService&lt;MailService&gt;.
        /// </summary>
        public static string GetName(this Type type)
        {
            if (!type.IsGenericType)
                return type.Name;
            // Drops the backtick arity suffix, so List`1 becomes List.
            var name = type.Name.Substring(0, type.Name.IndexOf('`'));
            return $"{name}<{string.Join(",", type.GetGenericArguments().Select(GetName))}>";
        }
    }
}
