/*
 * Exception with a fixed Russian message telling the user they lack rights for the action.
 */
using System;
using System.Linq.Expressions;

namespace Renvarel.Reglaments
{
    public class ReglamentException : Exception
    {
        public ReglamentException()
            : base("У Вас недостаточно прав для выполнения данного действия.") { }
    }
}
