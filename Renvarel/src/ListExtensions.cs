/*
 * Query helpers for pick lists and lock-free reads. SearchList returns the row whose key equals a
 * numeric search, then up to LIST_LIMIT_ROWS rows whose name contains the search text, ordered by
 * name. The key and name filters are built as expression trees from member selectors, so the
 * database evaluates them. Every list is read through ToListWithNoLock, inside a read-uncommitted
 * transaction scope.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using System.Transactions;
using System.Threading.Tasks;
using System.Threading;

public static class ListExtensions
{
    /// <summary>
    /// список объектов по имени или id объекта
    /// </summary>
    public static List<TModel> SearchList<TModel>(this IQueryable<TModel> query,
        string search,
        Expression<Func<TModel, int>> keyExp,
        Expression<Func<TModel, string>> nameExp)
    {
        List<TModel> models = new List<TModel>();
        // For a search of "42" the row with key 42 is added first, and the name match below still
        // runs, so that row can appear twice.
        if (int.TryParse(search, out int id))
        {
            TModel model = query.SingleOrDefault(whereIdExpression<TModel>(id, keyExp));
            if (model != null)
                models.Add(model);
        }
        // A null search returns the first LIST_LIMIT_ROWS rows by name; an empty string matches
        // every name.
        if (search != null)
            models.AddRange(query.Where(whereNameExpression<TModel>(search, nameExp)).OrderBy(nameExp).Take(LIST_LIMIT_ROWS).ToListWithNoLock());
        else
            models.AddRange(query.OrderBy(nameExp).Take(LIST_LIMIT_ROWS).ToListWithNoLock());
        return models;
    }

    /// <summary>
    /// выражение x => x.Key == id
    /// </summary>
    private static Expression<Func<T, bool>> whereIdExpression<T>(int id, Expression<Func<T, int>> keyExp)
    {
        // Builds x => x.Key == id from the member name taken out of keyExp, so keyExp must be a
        // plain member access such as m => m.NODE_ID.
        ParameterExpression x = Expression.Parameter(typeof(T), "x");
        return Expression.Lambda<Func<T, bool>>(
            Expression.Equal(Expression.PropertyOrField(x, keyExp.Name()), Expression.Constant(id)), x);
    }

    /// <summary>
    /// выражение x => x.ItemName.Contains(item)
    /// </summary>
    private static Expression<Func<T, bool>> whereNameExpression<T>(string search, Expression<Func<T, string>> nameExp)
    {
        ParameterExpression x = Expression.Parameter(typeof(T), "x");
        MemberExpression containsMemberExp = Expression.PropertyOrField(x, nameExp.Name());
        // string.Contains(string) inside the tree is translated by EF into a database substring
        // test rather than run in memory.
        MethodInfo containsMethodExp = typeof(string).GetMethod("Contains", new[] { typeof(string) });
        ConstantExpression containsConstantExp = Expression.Constant(search);
        MethodCallExpression call = Expression.Call(containsMemberExp, containsMethodExp, containsConstantExp);
        return Expression.Lambda<Func<T, bool>>(call, x);
    }

    /// <summary>
    /// Reads the member name of a selector body; a body that is not a member access yields null and
    /// the call throws.
    /// </summary>
    private static string Name<T>(this Expression<T> exp)
    {
        return (exp.Body as MemberExpression).Member.Name;
    }

    /// <summary>
    /// Static and mutable, so changing it alters the row limit for every later call.
    /// </summary>
    public static int LIST_LIMIT_ROWS = 50;

    /// <summary>
    /// Выполнение NoLock
    /// В EF7 реализовано только для SQL Server https://github.com/dotnet/efcore/issues/4356
    /// </summary>
    public static List<T> ToListWithNoLock<T>(this IQueryable<T> query, Expression<Func<T, bool>> expression = null)
    {
        List<T> entities = null;
        // The scope holds the query at ReadUncommitted, so rows are read without waiting on other
        // transactions' locks and uncommitted data can be returned.
        using (TransactionScope scope = CreateTransaction())
        {
            if (expression != null)
                query = query.Where(expression);
            entities = query.ToList();
            // Complete marks the read-only scope successful before disposal.
            scope.Complete();
        }
        return entities;
    }

	public static async Task<List<T>> ToListWithNoLockAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken = default, Expression<Func<T, bool>> expression = null)
	{
		List<T> entities = null;
		using (TransactionScope scope = CreateTransaction())
		{
			if (expression != null)
				query = query.Where(expression);
			// The scope must flow across await; that is why CreateTransaction enables async flow.
			entities = await query.ToListAsync(cancellationToken);
			scope.Complete();
		}
		return entities;
	}

	/// <summary>
	/// Required joins an ambient transaction when one exists; that transaction must also be
	/// ReadUncommitted, or the TransactionScope constructor throws.
	/// </summary>
	private static TransactionScope CreateTransaction() => new TransactionScope(TransactionScopeOption.Required,
            new TransactionOptions() { IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted }, TransactionScopeAsyncFlowOption.Enabled);
}
