// Stand-in for the real back end: the table answer that MarketDataApi.ToTable reads,
// {"columns":[{"name":…,"type":"String|Decimal|Int32|Int64|Double|DateTime|Boolean|Guid"}],"rows":[[…],…]}.
namespace MarketServer.Routes;

internal sealed class TableAnswer
{
    internal readonly List<(string Name, string Type)> columns = new();
    internal readonly List<object?[]> rows = new();

    /// <summary>Adds a column; type is the .NET type name ToTable maps (String, Decimal, Int32, Int64, DateTime, …).</summary>
    public TableAnswer Column(string name, string type) { columns.Add((name, type)); return this; }

    public void Row(params object?[] values)
    {
        if (values.Length != columns.Count) throw new InvalidOperationException("row width differs from the columns");
        rows.Add(values);
    }

    public object ToJson() => new
    {
        columns = columns.Select(c => new { name = c.Name, type = c.Type }),
        rows,
    };

    public IResult ToResult() => Results.Json(ToJson());
}
