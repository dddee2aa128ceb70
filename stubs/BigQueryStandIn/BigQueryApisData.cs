// Stand-in for Google.Apis.Bigquery.v2 in this project's build (see the README): not Google's code.
namespace Google.Apis.Bigquery.v2.Data;

public class Dataset
{
    public string? Location { get; set; }
}

public class TableSchema
{
    public IList<TableFieldSchema> Fields { get; set; } = new List<TableFieldSchema>();
}

public class TableFieldSchema
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "STRING";
    public string Mode { get; set; } = "NULLABLE";
}
