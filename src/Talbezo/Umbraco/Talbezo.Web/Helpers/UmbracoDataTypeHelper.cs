/*
 * Looks up Umbraco data types by numeric id, Guid key or name, and caches each result in the
 * runtime cache under a key built from the lookup value and the isReadOnly flag. The
 * DataTypeReference overload picks one of the three typed overloads from the reference's kind. A
 * lookup that finds nothing throws ApplicationException from inside the cache factory. The
 * isReadOnly flag only changes the cache key here, so true and false keep separate entries for the
 * same data type.
 */
using Talbezo.Models;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

namespace Talbezo.Web.Helpers
{
    public sealed class UmbracoDataTypeHelper
    {
        private IDataTypeService _dataTypeService;
        private IAppCache _cache;

        public UmbracoDataTypeHelper(IDataTypeService dataTypeService, AppCaches caches)
        {
            _dataTypeService = dataTypeService;
            _cache = caches.RuntimeCache;
        }

        public IDataType ResolveDataType(DataTypeReference dataTypeRef, bool isReadOnly = false)
        {
            switch (dataTypeRef.RefType)
            {
                case DataTypeReferenceType.ById:
                    // ById requires DataTypeId to be set; reading Value on an empty nullable
                    // throws InvalidOperationException. ByKey below has the same rule for
                    // DataTypeKey.
                    return ResolveDataType(dataTypeRef.DataTypeId.Value, isReadOnly);
                case DataTypeReferenceType.ByKey:
                    return ResolveDataType(dataTypeRef.DataTypeKey.Value, isReadOnly);
                case DataTypeReferenceType.ByName:
                    return ResolveDataType(dataTypeRef.DataTypeName, isReadOnly);
                default:
                    // Any enum value outside the three handled kinds ends up here.
                    throw new System.ApplicationException($"Unkown datatype ref type: {dataTypeRef.RefType}");
            }
        }

        public IDataType ResolveDataType(int dataTypeId, bool isReadOnly = false)
        {
            // The key is built before the factory runs, so id 0 with isReadOnly false is cached as
            // "talbezo_datatype_0_False" even though the factory then fetches the label data type.
            return _cache.GetCacheItem<IDataType>($"talbezo_datatype_{dataTypeId}_{isReadOnly}", () =>
            {
                //Allow dataType id 0 to mean the label data type
                if (dataTypeId == 0)
                {
                    // Reassigns the captured parameter; this only affects the service lookup and
                    // the error message, not the cache key.
                    dataTypeId = Umbraco.Cms.Core.Constants.DataTypes.LabelString;
                }

                var dataType = _dataTypeService.GetDataType(dataTypeId);
                if (dataType == null)
                {
                    throw new System.ApplicationException($"No data type found with the ID: {dataTypeId}");
                }

                return dataType;
            });
        }

        public IDataType ResolveDataType(System.Guid dataTypeKey, bool isReadOnly = false)
        {
            return _cache.GetCacheItem<IDataType>($"talbezo_datatype_{dataTypeKey}_{isReadOnly}", () =>
            {
                var dataType = _dataTypeService.GetDataType(dataTypeKey);
                if (dataType == null)
                {
                    throw new System.ApplicationException($"No data type found with the Key: {dataTypeKey}");
                }

                return dataType;
            });
        }

        public IDataType ResolveDataType(string dataTypeName, bool isReadOnly = false)
        {
            // A null name gives a key with an empty segment, such as "talbezo_datatype__False".
            return _cache.GetCacheItem<IDataType>($"talbezo_datatype_{dataTypeName}_{isReadOnly}", () =>
            {
                var dataType = _dataTypeService.GetDataType(dataTypeName);
                if (dataType == null)
                {
                    throw new System.ApplicationException("No data type found with the Name: " + dataTypeName);
                }

                return dataType;
            });
        }
    }
}
