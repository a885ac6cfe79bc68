// Stand-in for Google.Apis.Sheets.v4.SpreadsheetsResource (package not served): the values calls
// read and write the local sheet store of SheetsService.
using Google.Apis.Sheets.v4.Data;

namespace Google.Apis.Sheets.v4;

public class SpreadsheetsResource
{
    internal SpreadsheetsResource(SheetsService service) => Values = new ValuesResource(service);

    public ValuesResource Values { get; }

    public class ValuesResource
    {
        private readonly SheetsService _service;

        internal ValuesResource(SheetsService service) => _service = service;

        public ClearRequest Clear(ClearValuesRequest body, string spreadsheetId, string range)
            => new(spreadsheetId, range);

        public UpdateRequest Update(ValueRange body, string spreadsheetId, string range)
            => new(body, spreadsheetId, range);

        public class ClearRequest
        {
            private readonly string _spreadsheetId;
            private readonly string _range;

            internal ClearRequest(string spreadsheetId, string range)
            {
                _spreadsheetId = spreadsheetId;
                _range = range;
            }

            public Task ExecuteAsync(CancellationToken cancellationToken = default)
            {
                cancellationToken.ThrowIfCancellationRequested();
                SheetStore.Write(_spreadsheetId, _range, null);
                return Task.CompletedTask;
            }
        }

        public class UpdateRequest
        {
            private readonly ValueRange _body;
            private readonly string _spreadsheetId;
            private readonly string _range;

            internal UpdateRequest(ValueRange body, string spreadsheetId, string range)
            {
                _body = body;
                _spreadsheetId = spreadsheetId;
                _range = range;
            }

            public enum ValueInputOptionEnum { INPUTVALUEOPTIONUNSPECIFIED, RAW, USERENTERED }

            /// <summary>
            /// ExecuteAsync ignores this option, and a missing option passes here, while the Sheets
            /// API requires a value input option on every update and rejects one without it.
            /// </summary>
            public ValueInputOptionEnum? ValueInputOption { get; set; }

            public Task ExecuteAsync(CancellationToken cancellationToken = default)
            {
                cancellationToken.ThrowIfCancellationRequested();
                SheetStore.Write(_spreadsheetId, _range, _body?.Values ?? new List<IList<object>>());
                return Task.CompletedTask;
            }
        }
    }
}
