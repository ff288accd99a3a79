/*
 * Role reglaments whose Scope defaults to false, denying until a caller assigns another predicate;
 * the generic form builds a constant-false lambda over T.
 */
using System;
using System.Linq.Expressions;

namespace Renvarel.Reglaments
{
    public class ReglamentRole : ReglamentItem
    {
        public ReglamentRole()
        {
            this.Scope = () => false;
        }
    }

    public class ReglamentRole<T> : ReglamentItem<T>
    {
        public ReglamentRole()
        {
            var param = Expression.Parameter(typeof(T), "T");
            Scope = Expression.Lambda<Func<T, bool>>(Expression.Constant(false, typeof(bool)), param);
        }
    }
}
