/*
 * Holds a Scope predicate as an expression tree, either parameterless or over a target.
 */
using System;
using System.Linq.Expressions;

namespace Renvarel.Reglaments
{
    public class ReglamentItem
    {
        public Expression<Func<bool>> Scope { get; set; }
    }

    public class ReglamentItem<T>
    {
        public Expression<Func<T, bool>> Scope { get; set; }
    }
}
