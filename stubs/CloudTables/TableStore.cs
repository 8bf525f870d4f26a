// Stand-in for the cloud table service that EvvoDex reports to: its data. Numbered tables of rows with
// integer ids and text cells keyed by field name. A table comes into being when first written and
// gains a field when a row first writes it; every row shows every field of its table ("" when unset).
// Kept in memory, or in a JSON file that is read at start and rewritten after every change.
using System.Text.Json;

namespace CloudTables;

internal sealed class TableStore
{
    private sealed class Table
    {
        public List<string> Fields { get; set; } = new();
        public List<Row> Rows { get; set; } = new();
        public int NextId { get; set; } = 1;
    }

    private sealed class Row
    {
        public int Id { get; set; }
        public Dictionary<string, string> Cells { get; set; } = new(StringComparer.Ordinal);
    }

    private readonly object _lock = new();
    private readonly string? _file;
    private readonly Dictionary<int, Table> _tables;

    public TableStore(string? file)
    {
        _file = file;
        _tables = file != null && File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<int, Table>>(File.ReadAllText(file)) ?? new()
            : new();
    }

    /// <summary>Rows of a table whose cells equal the given values, by id; each with "id" and every field.</summary>
    public List<Dictionary<string, string>> Find(int table, IReadOnlyDictionary<string, string> equal)
    {
        lock (_lock)
        {
            if (!_tables.TryGetValue(table, out var t)) return new();
            return t.Rows.Where(r => equal.All(f => Cell(r, f.Key) == f.Value))
                .OrderBy(r => r.Id).Select(r => Show(t, r)).ToList();
        }
    }

    public Dictionary<string, string>? Get(int table, int id)
    {
        lock (_lock)
        {
            return _tables.TryGetValue(table, out var t) && t.Rows.Find(r => r.Id == id) is { } row
                ? Show(t, row) : null;
        }
    }

    public Dictionary<string, string> Add(int table, IReadOnlyDictionary<string, string> cells)
    {
        lock (_lock)
        {
            if (!_tables.TryGetValue(table, out var t)) _tables[table] = t = new Table();
            var row = new Row { Id = t.NextId++ };
            t.Rows.Add(row);
            Write(t, row, cells);
            return Show(t, row);
        }
    }

    /// <summary>Changes the given cells of a row; null when there is no such row.</summary>
    public Dictionary<string, string>? Update(int table, int id, IReadOnlyDictionary<string, string> cells)
    {
        lock (_lock)
        {
            if (!_tables.TryGetValue(table, out var t) || t.Rows.Find(r => r.Id == id) is not { } row) return null;
            Write(t, row, cells);
            return Show(t, row);
        }
    }

    private static string Cell(Row r, string field) => r.Cells.GetValueOrDefault(field, "");

    private static Dictionary<string, string> Show(Table t, Row r)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal) { ["id"] = r.Id.ToString() };
        foreach (var f in t.Fields) d[f] = Cell(r, f);
        return d;
    }

    private void Write(Table t, Row row, IReadOnlyDictionary<string, string> cells)
    {
        foreach (var (k, v) in cells)
        {
            if (k == "id") continue;
            if (!t.Fields.Contains(k)) t.Fields.Add(k);
            row.Cells[k] = v;
        }
        if (_file == null) return;
        string tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_tables));
        File.Move(tmp, _file, true);
    }
}
