using System;

namespace SARSLogbook.Data;

/// <summary>Maps a business-object class onto a store table.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class TableAttribute(string name) : Attribute
{
    /// <summary>
    /// Kept exactly as passed, with no change of case or quoting.
    /// </summary>
    public string Name { get; } = name;
}

/// <summary>Maps a property onto a store column.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ColumnAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
