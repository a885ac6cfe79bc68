// Stand-in for the request/response bodies of Google.Apis.Sheets.v4.Data (package not served).
namespace Google.Apis.Sheets.v4.Data;

public class ValueRange
{
    public IList<IList<object>>? Values { get; set; }
}

public class ClearValuesRequest
{
}
