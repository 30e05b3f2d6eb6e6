using System;

/// <summary>
/// Whether a ReferenceValue still holds a query to run or a finished value.
/// </summary>
enum ReferenceValueType
{
    Query,
    Field
}

/// <summary>
/// A key value either as a SQL query that still has to run (Query) or as a finished value (Field).
/// </summary>
abstract class ReferenceValue
{
    public ReferenceValueType Type { get; private set; }
    public string Value { get; private set; }
    public ReferenceValue(ReferenceValueType type, string value)
    {
        this.Type = type;
        this.Value = value;
    }
}

class SqlReferenceValue : ReferenceValue
{
    public SqlReferenceValue(string value)
        : base(ReferenceValueType.Query, value)
    { }
}

class LiteralReferenceValue : ReferenceValue
{
    public LiteralReferenceValue(string value)
        : base(ReferenceValueType.Field, value)
    { }
}
