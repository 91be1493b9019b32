/*
 * Turns a collection's configuration and request values into LINQ expression trees and runs them
 * through a repository made for the collection's entity type. Query methods collect clauses as
 * functions of a parameter, so the parent, search, filter, data view and card clauses all bind to
 * one shared parameter before Where joins them with AndAlso. Saves publish a cancellable saving
 * notification first, and deletes load the entity by id first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;
using Talbezo.Configuration;
using Talbezo.Configuration.Actions;
using Talbezo.Events;
using Talbezo.Extensions;
using Talbezo.Models;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;

namespace Talbezo.Services;

/// <summary>Reads and writes the entities of a collection.</summary>
public class TalbezoEntityService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IEventAggregator _eventAggregator;

    public TalbezoEntityService(IServiceProvider serviceProvider, IEventAggregator eventAggregator)
    {
        _serviceProvider = serviceProvider;
        _eventAggregator = eventAggregator;
    }

    /// <summary>
    /// Builds a fresh TalbezoDefaultRepository&lt;EntityType&gt; on every call, using
    /// ActivatorUtilities so its constructor arguments come from the service provider.
    /// </summary>
    private ITalbezoRepository Repository(TalbezoCollectionConfig collection)
        => (ITalbezoRepository)ActivatorUtilities.CreateInstance(_serviceProvider, typeof(TalbezoDefaultRepository<>).MakeGenericType(collection.EntityType));

    /// <summary>
    /// Builds x =&gt; x.Id == id, with id converted to the id property's type, and takes the first
    /// match or null.
    /// </summary>
    public object GetEntity(TalbezoCollectionConfig collection, object id)
        => Repository(collection).Get(Where(collection, x => Equal(x, collection.IdProperty, id))).FirstOrDefault();

    public IEnumerable<object> GetEntitiesByIds(TalbezoCollectionConfig collection, IEnumerable<object> ids)
    {
        var idProperty = collection.IdProperty;
        // The ids go into a List<T> of the id property's type, so the Contains method found below
        // takes that type and matches the property. For an int id, ["3", "7"] becomes List<int> {
        // 3, 7 } and the clause becomes x => list.Contains(x.Id).
        var typedIds = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(idProperty.Type));
        foreach (var id in ids)
        {
            typedIds.Add(id.AsPropertyType(idProperty));
        }

        var contains = typedIds.GetType().GetMethod(nameof(List<object>.Contains))!;
        return Repository(collection).Get(Where(collection, x => Expression.Call(Expression.Constant(typedIds), contains, Expression.Property(x, idProperty.PropertyInfo))));
    }

    /// <summary>
    /// There is no clause, so every row of the collection is counted.
    /// </summary>
    public long GetEntityCount(TalbezoCollectionConfig collection)
        => Repository(collection).Count(null);

    public PagedResult<object> FindEntities(TalbezoCollectionConfig collection, object parentId, int pageNumber, int pageSize, string query, IDictionary<string, string> filters, string dataViewAlias, string orderBy, string orderDirection)
    {
        var clauses = ParentClauses(collection, parentId);
        if (!string.IsNullOrWhiteSpace(query) && collection.SearchableProperties.Count > 0)
        {
            // Search ORs a string.Contains call over each searchable property, so those properties
            // must be strings for Expression.Call to accept them. With properties Name and Email
            // and the query "ab", the clause is x.Name.Contains("ab") || x.Email.Contains("ab").
            var contains = typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) })!;
            clauses.Add(x => collection.SearchableProperties
                .Select(p => (Expression)Expression.Call(Expression.Property(x, p.PropertyInfo), contains, Expression.Constant(query)))
                .Aggregate(Expression.OrElse));
        }

        // Only filters whose property name has a non-empty value in the dictionary apply, each as
        // an equality on the converted value. The foreach variable is fresh on each iteration, so
        // each deferred clause sees its own filter.
        foreach (var filter in collection.FilterableProperties.Where(x => filters != null && filters.TryGetValue(x.Property.Name, out var value) && !string.IsNullOrEmpty(value)))
        {
            clauses.Add(x => Equal(x, filter.Property, filters[filter.Property.Name]));
        }

        var dataView = string.IsNullOrEmpty(dataViewAlias) ? null : collection.DataViewsBuilder?.Resolve(_serviceProvider)?.GetWhereClause(dataViewAlias);
        if (dataView != null)
        {
            clauses.Add(x => Body(dataView, x));
        }

        // The order property is matched by name, ignoring case. When the name is missing or
        // matches nothing, the sort property is used, then the id property. The property is boxed
        // to object so the lambda fits the repository's Func<TEntity, object> cast.
        var order = collection.EntityType.GetProperty(orderBy ?? string.Empty, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            ?? (collection.SortProperty ?? collection.IdProperty).PropertyInfo;
        var orderParameter = Expression.Parameter(collection.EntityType, "x");
        var orderLambda = Expression.Lambda(Expression.Convert(Expression.Property(orderParameter, order), typeof(object)), orderParameter);
        // An explicit direction wins: "desc" in any case sorts descending, and any other value
        // sorts ascending. Only a null direction falls back to the collection's setting.
        var descending = orderDirection != null ? orderDirection.Equals("desc", StringComparison.OrdinalIgnoreCase) : collection.SortDirection == Direction.Descending;

        return Repository(collection).Find(Where(collection, clauses.ToArray()), orderLambda, descending, pageNumber, pageSize);
    }

    /// <summary>The count of the entities that the card's where clause selects, under the parent where given.</summary>
    public long GetCardValue(TalbezoCollectionConfig collection, string cardAlias, object parentId)
    {
        // An unknown card alias throws. Otherwise the card's clause is ANDed with the parent
        // filter and the matching rows are counted.
        var card = collection.Cards.FirstOrDefault(x => x.Alias == cardAlias) ?? throw new ApplicationException($"No card found with the alias `{cardAlias}`");
        var clauses = ParentClauses(collection, parentId);
        clauses.Add(x => Body(card.WhereClause, x));
        return Repository(collection).Count(Where(collection, clauses.ToArray()));
    }

    public object NewEntity(TalbezoCollectionConfig collection, object parentId)
    {
        var entity = Activator.CreateInstance(collection.EntityType);
        // The parent id is written to the foreign key, converted to its type, only when both
        // exist.
        if (parentId != null && collection.ForeignKeyProperty != null)
        {
            entity.SetPropertyValue(collection.ForeignKeyProperty, parentId);
        }

        return entity;
    }

    public TalbezoSaveResult InsertEntity(TalbezoCollectionConfig collection, object entity)
        => Save(collection, entity, x => Repository(collection).Insert(x));

    public TalbezoSaveResult UpdateEntity(TalbezoCollectionConfig collection, object entity)
        => Save(collection, entity, x => Repository(collection).Update(x));

    private TalbezoSaveResult Save(TalbezoCollectionConfig collection, object entity, Func<object, object> save)
    {
        var messages = new EventMessages();
        var saving = new TalbezoEntitySavingNotification(collection, entity, messages);
        // Handlers run before the repository call and share the messages object, so whatever they
        // add comes back in the result even when they cancel.
        _eventAggregator.Publish(saving);
        if (saving.Cancel)
        {
            // A cancelled save leaves the store untouched and returns the unsaved entity.
            return new TalbezoSaveResult { Success = false, Model = entity, EventMessages = messages };
        }

        return new TalbezoSaveResult { Success = true, Model = save(entity), EventMessages = messages };
    }

    public void DeleteEntity(TalbezoCollectionConfig collection, object id)
    {
        var entity = GetEntity(collection, id);
        if (entity != null)
        {
            Repository(collection).Delete(entity);
        }
    }

    /// <summary>Runs the collection's action on the entities, with the settings the user gave.</summary>
    public TalbezoActionResult PerformAction(TalbezoCollectionConfig collection, string actionAlias, object[] ids, object settings)
    {
        var actionConfig = collection.Actions[actionAlias] ?? throw new ApplicationException($"No action found with the alias `{actionAlias}`");
        // The action is created on each call through ActivatorUtilities. Null ids become an empty
        // array, and each id is converted to the id property's type before Execute.
        var action = (ITalbezoAction)ActivatorUtilities.CreateInstance(_serviceProvider, actionConfig.ActionType);
        var typedIds = (ids ?? Array.Empty<object>()).Select(x => x.AsPropertyType(collection.IdProperty)).ToArray();
        return action.Execute(collection.Alias, typedIds, settings);
    }

    /// <summary>The clause that keeps to the parent's entities, where a parent is given and the collection has a foreign key.</summary>
    private static List<Func<ParameterExpression, Expression>> ParentClauses(TalbezoCollectionConfig collection, object parentId)
    {
        var clauses = new List<Func<ParameterExpression, Expression>>();
        if (parentId != null && collection.ForeignKeyProperty != null)
        {
            clauses.Add(x => Equal(x, collection.ForeignKeyProperty, parentId));
        }

        return clauses;
    }

    /// <summary>
    /// The constant is typed with the property's own type, so a nullable property is compared with
    /// a nullable constant and Expression.Equal gets matching operand types.
    /// </summary>
    private static Expression Equal(ParameterExpression x, TalbezoPropertyConfig property, object value)
        => Expression.Equal(Expression.Property(x, property.PropertyInfo), Expression.Constant(value.AsPropertyType(property), property.Type));

    /// <summary>The body of a where clause that the site wrote, over the given parameter.</summary>
    private static Expression Body(LambdaExpression whereClause, ParameterExpression x)
        => new ParameterReplacer(whereClause.Parameters[0], x).Visit(whereClause.Body);

    /// <summary>All the clauses joined with AndAlso, as one Expression&lt;Func&lt;TEntity, bool&gt;&gt;; null for none.</summary>
    private static LambdaExpression Where(TalbezoCollectionConfig collection, params Func<ParameterExpression, Expression>[] clauses)
    {
        if (clauses.Length == 0)
        {
            return null;
        }

        var x = Expression.Parameter(collection.EntityType, "x");
        // Each clause is invoked with the same parameter x before the AndAlso fold, so they all
        // refer to one lambda parameter.
        return Expression.Lambda(clauses.Select(c => c(x)).Aggregate(Expression.AndAlso), x);
    }

    private sealed class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _from;
        private readonly ParameterExpression _to;

        public ParameterReplacer(ParameterExpression from, ParameterExpression to) => (_from, _to) = (from, to);

        /// <summary>
        /// Only the where clause's own parameter is swapped; any other parameter node is left as it
        /// is.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node) => node == _from ? _to : node;
    }
}
