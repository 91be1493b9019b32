/*
 * An enum and a class that carry one of three ways to point at a data type, with RefType telling
 * which one is filled.
 */
using System;

namespace Talbezo.Models;

public enum DataTypeReferenceType
{
    ById,
    ByKey,
    ByName,
}

/// <summary>An Umbraco data type, named by its id, key or name.</summary>
public class DataTypeReference
{
    /// <summary>
    /// Each constructor sets RefType and only its matching value, and the other two stay null, so
    /// readers should switch on RefType.
    /// </summary>
    public DataTypeReference(int dataTypeId) => (RefType, DataTypeId) = (DataTypeReferenceType.ById, dataTypeId);

    public DataTypeReference(Guid dataTypeKey) => (RefType, DataTypeKey) = (DataTypeReferenceType.ByKey, dataTypeKey);

    public DataTypeReference(string dataTypeName) => (RefType, DataTypeName) = (DataTypeReferenceType.ByName, dataTypeName);

    public DataTypeReferenceType RefType { get; }

    public int? DataTypeId { get; }

    public Guid? DataTypeKey { get; }

    public string DataTypeName { get; }
}
