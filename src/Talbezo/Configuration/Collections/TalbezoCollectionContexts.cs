/*
 * Context types for collection visibility and permission checks, plus the data view types. A site
 * returns named views and, for each alias, a where clause typed over its entity.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Talbezo.Configuration.Collections;

public class TalbezoCollectionVisibilityContext : TalbezoContextBase
{
}

public class TalbezoCollectionPermissionContext : TalbezoContextBase
{
}

public class TalbezoDataViewSummary
{
    public string Alias { get; set; }

    public string Name { get; set; }
}

/// <summary>The data views of a collection: named where clauses, written by the site.</summary>
public abstract class TalbezoDataViewsBuilder
{
    public abstract IEnumerable<TalbezoDataViewSummary> GetDataViews();

    /// <summary>
    /// Being internal and abstract, this can only be overridden inside this assembly, so a site's
    /// builder must derive from TalbezoDataViewsBuilder&lt;TEntity&gt;.
    /// </summary>
    internal abstract LambdaExpression GetWhereClause(string dataViewAlias);
}

public abstract class TalbezoDataViewsBuilder<TEntity> : TalbezoDataViewsBuilder
{
    public abstract Expression<Func<TEntity, bool>> GetDataViewWhereClause(string dataViewAlias);

    internal override LambdaExpression GetWhereClause(string dataViewAlias) => GetDataViewWhereClause(dataViewAlias);
}
