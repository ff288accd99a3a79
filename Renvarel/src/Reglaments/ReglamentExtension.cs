/*
 * Evaluates a reglament item's Scope by compiling the stored expression on every call and running
 * it, with or without a target.
 */
using System.Linq.Expressions;

namespace Renvarel.Reglaments {
    public static class ReglamentExtension
    {
        public static bool Invoke<T>(this ReglamentItem<T> item, T target)
        {
            var checkFunc = item.Scope.Compile();
            return checkFunc(target);
        }

        public static bool Invoke(this ReglamentItem item)
        {
            var checkFunc = item.Scope.Compile();
            return checkFunc();
        }
    }
}
