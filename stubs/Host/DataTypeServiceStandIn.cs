// Stand-in for Umbraco's data type service (its implementation needs Umbraco.Cms.Infrastructure, not served here):
// the data types a site has from the start, a text box and a label, found by id, key or name.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.IO;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.Serialization;
using Umbraco.Cms.Core.Services;

namespace Umbraco.Cms.StandIn;

public class DataTypeServiceStandIn
{
    private readonly List<IDataType> _dataTypes;

    public DataTypeServiceStandIn(IDataValueEditorFactory valueEditorFactory, IIOHelper ioHelper, IEditorConfigurationParser parser, IConfigurationEditorJsonSerializer serializer)
    {
        _dataTypes = new List<IDataType>
        {
            new DataType(new TextBoxPropertyEditor(valueEditorFactory, ioHelper, parser), serializer)
            {
                Id = Constants.DataTypes.Textbox,
                Key = Constants.DataTypes.Guids.TextstringGuid,
                Name = "Textstring",
            },
            new DataType(new LabelPropertyEditor(valueEditorFactory, ioHelper, parser), serializer)
            {
                Id = Constants.DataTypes.LabelString,
                Key = Constants.DataTypes.Guids.LabelStringGuid,
                Name = "Label (string)",
            },
        };
    }

    public IDataType GetDataType(int id) => _dataTypes.FirstOrDefault(x => x.Id == id);

    public IDataType GetDataType(Guid id) => _dataTypes.FirstOrDefault(x => x.Key == id);

    public IDataType GetDataType(string name) => _dataTypes.FirstOrDefault(x => x.Name == name);
}

/// <summary>Umbraco's text box editor lives in Umbraco.Cms.Infrastructure: this one stands in for it.</summary>
[DataEditor(Constants.PropertyEditors.Aliases.TextBox, "Textbox", "textbox")]
public class TextBoxPropertyEditor : DataEditor
{
    private readonly IIOHelper _ioHelper;
    private readonly IEditorConfigurationParser _parser;

    public TextBoxPropertyEditor(IDataValueEditorFactory dataValueEditorFactory, IIOHelper ioHelper, IEditorConfigurationParser parser)
        : base(dataValueEditorFactory) => (_ioHelper, _parser) = (ioHelper, parser);

    protected override IDataValueEditor CreateValueEditor() => DataValueEditorFactory.Create<TextOnlyValueEditor>(Attribute!);

    protected override IConfigurationEditor CreateConfigurationEditor() => new TextboxConfigurationEditor(_ioHelper, _parser);
}
