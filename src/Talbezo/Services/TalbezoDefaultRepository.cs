/*
 * Runs NPoco queries for one entity type against the connection string Umbraco uses for its
 * database, opened with the SQLite provider. The interface takes untyped lambdas and the generic
 * class casts them to TEntity lambdas, so callers must build them over TEntity. Every method opens
 * its own Database and disposes it before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using NPoco;
using Umbraco.Cms.Core.Models;

namespace Talbezo.Services;

/// <summary>Reads and writes a collection's entities in the site's database, through NPoco: where, order and paging run in SQL.</summary>
public interface ITalbezoRepository
{
    IEnumerable<object> Get(LambdaExpression whereClause);

    PagedResult<object> Find(LambdaExpression whereClause, LambdaExpression orderBy, bool descending, int pageNumber, int pageSize);

    long Count(LambdaExpression whereClause);

    object Insert(object entity);

    object Update(object entity);

    void Delete(object entity);
}

public class TalbezoDefaultRepository<TEntity> : ITalbezoRepository
{
    private readonly string _connectionString;

    public TalbezoDefaultRepository(IConfiguration configuration)
        => _connectionString = configuration.GetConnectionString(TalbezoConstants.ConnectionStringName);

    private Database OpenDatabase() => new(_connectionString, DatabaseType.SQLite, SqliteFactory.Instance);

    /// <summary>
    /// A null clause means no filter and all rows. Otherwise the lambda must be exactly
    /// Expression&lt;Func&lt;TEntity, bool&gt;&gt;, or the cast throws.
    /// </summary>
    private static NPoco.Linq.IQueryProvider<TEntity> Where(Database db, LambdaExpression whereClause)
        => whereClause is null ? db.Query<TEntity>() : db.Query<TEntity>().Where((Expression<Func<TEntity, bool>>)whereClause);

    public IEnumerable<object> Get(LambdaExpression whereClause)
    {
        using var db = OpenDatabase();
        // The rows are materialised with ToList while the database is still open, since it is
        // disposed on return.
        return Where(db, whereClause).ToList().Cast<object>().ToList();
    }

    public PagedResult<object> Find(LambdaExpression whereClause, LambdaExpression orderBy, bool descending, int pageNumber, int pageSize)
    {
        using var db = OpenDatabase();
        var query = Where(db, whereClause);
        // The order lambda must return object, which is why callers box the property with a
        // Convert node.
        var order = (Expression<Func<TEntity, object>>)orderBy;
        var page = (descending ? query.OrderByDescending(order) : query.OrderBy(order)).ToPage(pageNumber, pageSize);
        // The result echoes the requested page number and size, along with NPoco's total count and
        // the page's rows.
        return new PagedResult<object>(page.TotalItems, pageNumber, pageSize) { Items = page.Items.Cast<object>().ToList() };
    }

    public long Count(LambdaExpression whereClause)
    {
        using var db = OpenDatabase();
        return Where(db, whereClause).Count();
    }

    public object Insert(object entity)
    {
        using var db = OpenDatabase();
        db.Insert((TEntity)entity);
        return entity;
    }

    public object Update(object entity)
    {
        using var db = OpenDatabase();
        db.Update(entity);
        return entity;
    }

    public void Delete(object entity)
    {
        using var db = OpenDatabase();
        db.Delete(entity);
    }
}
