using System;
using System.Linq.Expressions;

namespace Renvarel.Reglaments
{
    /// <summary>
    /// cодержит ограничение регламента действия для действиия typeAction[actionId] над объектом T
    /// </summary>
    public class ReglamentAction<T> : ReglamentItem<T>
    {
        /// <summary>
        /// Allows by default, the opposite of ReglamentRole, which denies.
        /// </summary>
        public ReglamentAction() {
            var param = Expression.Parameter(typeof(T), "T");
            Scope = Expression.Lambda<Func<T, bool>>(Expression.Constant(true, typeof(bool)), param);
        }

    }
}
