namespace KuaishouUploader.Models;

/// <summary>模板下拉选项（id + 名称 + 是否系统模板）</summary>
public sealed class DyTemplateOption
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public bool IsSystem { get; init; }

    /// <summary>
    /// With no ID only the name shows, so the text never ends in empty brackets.
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(Id) ? Name : $"{Name}（{Id}）";

    // ComboBox 未设 DisplayMemberPath 且未加载 DataTemplate 时会回落 ToString()，必须给一个
    // 有意义的显示，否则已选模板在行内 ComboBox 上会显示为类型全名
    public override string ToString() => DisplayText;
}
