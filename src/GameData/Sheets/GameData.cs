/*
 * Loads tab-separated sheets from text assets under Resources/GameData into rows whose public
 * fields are bound to columns by reflection. Load registers a sheet by name and row type, then
 * Parse reads the header line, builds one row per keyed line, fills its fields through per-type
 * bindings cached on first use, and finally assigns the sheet's named-row fields. Lookups by an
 * unknown key return a freshly built empty row rather than null. The query helpers scan Keys in
 * file order, so the first match is always the topmost matching line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Base
{
    public partial class GameData
    {
        public const int DUMMY_INT = -1;
        /// <summary>
        /// Separates the items of a list cell: "a; b ;c" splits into "a", "b", "c" after trimming.
        /// </summary>
        private const char CellSeparator = ';';

        /// <summary>
        /// Invariant culture means "1.5" parses the same whatever the machine's locale, and "1,5"
        /// does not parse as a float.
        /// </summary>
        public static NumberFormatInfo FloatParseInfo => CultureInfo.InvariantCulture.NumberFormat;

        public static string CurrentLanguage = "English";

        /// <summary>
        /// Both maps are created lazily by Load; a later sheet with the same row type replaces the
        /// earlier one in sheetsByRow.
        /// </summary>
        private static Dictionary<string, DataSheet> sheetsByName;
        private static Dictionary<Type, DataSheet> sheetsByRow;

        public static readonly GameData Instance = new GameData();

        /// <summary>
        /// An unknown sheet name throws instead of returning null.
        /// </summary>
        public DataSheet this[string sheetName]
        {
            get
            {
                if (!sheetsByName.TryGetValue(sheetName, out DataSheet sheet))
                {
                    throw new KeyNotFoundException("GameData: no sheet " + sheetName);
                }
                return sheet;
            }
        }

        /// <summary>
        /// The sheet is registered before parsing, and a missing asset parses as the lone header
        /// "id", giving a sheet with no rows whose lookups all return empty rows.
        /// </summary>
        private static T Load<T>(string name) where T : DataSheet, new()
        {
            sheetsByName ??= new Dictionary<string, DataSheet>();
            sheetsByRow ??= new Dictionary<Type, DataSheet>();
            T sheet = new T();
            sheet.Name = name;
            sheetsByName[name] = sheet;
            if (sheet.RowType != null)
            {
                sheetsByRow[sheet.RowType] = sheet;
            }
            TextAsset asset = Resources.Load<TextAsset>("GameData/" + name);
            if (asset == null)
            {
                Debug.LogError("GameData " + name + ": the sheet file is missing");
            }
            sheet.Parse(asset != null ? asset.text : "id");
            return sheet;
        }

        internal static DataSheet SheetOfRow(Type rowType)
        {
            // Reading Instance makes GameData's static initialization run before sheetsByRow is
            // read; an unregistered row type yields null.
            _ = Instance;
            sheetsByRow.TryGetValue(rowType, out DataSheet sheet);
            return sheet;
        }

        public abstract class DataSheet
        {
            /// <summary>
            /// rows maps keys to rows, columns maps header text to index (a repeated header keeps
            /// its last index), and bindingsOfRow caches field-to-column bindings per row class.
            /// </summary>
            private readonly Dictionary<string, DataRow> rows = new Dictionary<string, DataRow>();
            private readonly Dictionary<string, int> columns = new Dictionary<string, int>();
            private readonly Dictionary<Type, List<Binding>> bindingsOfRow = new Dictionary<Type, List<Binding>>();

            public string Name { get; internal set; }

            public string[] Headers { get; private set; } = Array.Empty<string>();

            /// <summary>
            /// Keys are in file order, with empty and repeated keys left out.
            /// </summary>
            public string[] Keys { get; private set; } = Array.Empty<string>();

            internal virtual Type RowType => null;

            public DataRow this[string key] => GetRow(key);

            public bool HasKey(string key)
            {
                return key != null && rows.ContainsKey(key);
            }

            public int GetNumberIDOf(string key)
            {
                // The zero-based position in file order, or -1 when the key is absent.
                return Array.IndexOf(Keys, key);
            }

            internal int ColumnIndex(string column)
            {
                return column != null && columns.TryGetValue(column, out int index) ? index : -1;
            }

            internal bool TryGetRow(string key, out DataRow row)
            {
                row = null;
                return key != null && rows.TryGetValue(key, out row);
            }

            // An unknown key reads as an empty row (empty texts and lists, zeros): callers probe with keys such as a job without its tier.
            internal DataRow GetRow(string key)
            {
                // The fallback row is built anew on each call and never stored; its cells are all
                // null, so strings read "", lists are empty and numbers 0, and no parse error can
                // be logged for line -1.
                if (!TryGetRow(key, out DataRow row))
                {
                    row = CreateRow(key);
                    row.id = key;
                    row.sheet = this;
                    row.cells = new string[Headers.Length];
                    Fill(row, -1);
                }
                return row;
            }

            protected virtual DataRow CreateRow(string key)
            {
                // When the sheet class has a public field named like the key whose type derives
                // from DataRow, that row is built as the field's type, so it can carry extra
                // fields.
                FieldInfo named = key != null ? GetType().GetField(key, BindingFlags.Public | BindingFlags.Instance) : null;
                if (named != null && typeof(DataRow).IsAssignableFrom(named.FieldType))
                {
                    return (DataRow)Activator.CreateInstance(named.FieldType);
                }
                return (DataRow)Activator.CreateInstance(RowType ?? typeof(DataRow));
            }

            internal void Parse(string text)
            {
                // Stripping carriage returns keeps Windows line endings from leaving "\r" on the
                // last cell of each line.
                string[] lines = text.Replace("\r", "").Split('\n');
                Headers = lines[0].Split('\t');
                for (int c = 0; c < Headers.Length; c++)
                {
                    columns[Headers[c]] = c;
                }
                List<string> keys = new List<string>();
                for (int l = 1; l < lines.Length; l++)
                {
                    if (lines[l].Trim().Length == 0)
                    {
                        continue;
                    }
                    string[] cells = lines[l].Split('\t');
                    string key = cells[0].Trim();
                    // A line with too many cells is logged but kept; the extra cells are never
                    // bound, and GetCells stops at the header count.
                    if (cells.Length > Headers.Length)
                    {
                        Error(l, "has " + cells.Length + " cells for " + Headers.Length + " columns");
                    }
                    // Lines with an empty key or a repeated key are dropped, so the first line
                    // with a key wins.
                    if (key.Length == 0)
                    {
                        Error(l, "has no key");
                        continue;
                    }
                    if (rows.ContainsKey(key))
                    {
                        Error(l, "repeats the key '" + key + "'");
                        continue;
                    }
                    if (cells.Length < Headers.Length)
                    {
                        // Short lines are padded with null cells so every header index is valid;
                        // Fill and GetString read those as "".
                        Array.Resize(ref cells, Headers.Length);
                    }
                    DataRow row = CreateRow(key);
                    row.id = key;
                    row.sheet = this;
                    row.cells = cells;
                    Fill(row, l);
                    rows.Add(key, row);
                    keys.Add(key);
                }
                Keys = keys.ToArray();
                // Each named row field gets its row once all lines are read; a missing one is
                // logged and receives an empty row from GetRow.
                foreach (FieldInfo named in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!typeof(DataRow).IsAssignableFrom(named.FieldType))
                    {
                        continue;
                    }
                    if (!rows.ContainsKey(named.Name))
                    {
                        Debug.LogError("GameData " + Name + ": the named row '" + named.Name + "' is missing");
                    }
                    named.SetValue(this, GetRow(named.Name));
                }
            }

            private void Error(int line, string reason)
            {
                Debug.LogError("GameData " + Name + ", line " + (line + 1) + ": " + reason);
            }

            /// <summary>
            /// item is -1 for a whole cell or the zero-based list position; mixed marks a column
            /// that some field also reads as text.
            /// </summary>
            private class Binding
            {
                public FieldInfo field;
                public int column;
                public int item;
                public bool mixed;
            }

            // A field reads the column of its name, else of its name without the type suffix; "name_N" reads item N of the list in column "name".
            // A column also read as text may hold words where a number is read: those read as 0.
            private void Fill(DataRow row, int line)
            {
                // Bindings are resolved once per row class against this sheet's headers, skipping
                // the fields declared on DataRow itself.
                Type type = row.GetType();
                if (!bindingsOfRow.TryGetValue(type, out List<Binding> bindings))
                {
                    bindings = new List<Binding>();
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (field.DeclaringType == typeof(DataRow))
                        {
                            continue;
                        }
                        if (ResolveColumn(field.Name, out int column, out int item))
                        {
                            bindings.Add(new Binding { field = field, column = column, item = item });
                        }
                        else
                        {
                            Debug.LogError("GameData " + Name + ": no column for " + type.Name + "." + field.Name);
                        }
                    }
                    foreach (Binding binding in bindings)
                    {
                        // A column bound to a string or string[] field may legitimately hold
                        // words, so number parse failures on it are not logged.
                        binding.mixed = bindings.Exists(b => b.column == binding.column && (b.field.FieldType == typeof(string) || b.field.FieldType == typeof(string[])));
                    }
                    bindingsOfRow[type] = bindings;
                }
                foreach (Binding binding in bindings)
                {
                    string raw = row.cells[binding.column] ?? "";
                    if (binding.item >= 0)
                    {
                        // A binding with an item reads one list entry: column "reward" holding "a;
                        // b; c" with item 1 gives "b"; an entry past the end gives "".
                        string[] list = DataRow.SplitCell(raw);
                        raw = binding.item < list.Length ? list[binding.item] : "";
                    }
                    raw = raw.Trim();
                    object value;
                    Type ft = binding.field.FieldType;
                    if (ft == typeof(string))
                    {
                        value = raw;
                    }
                    else if (ft == typeof(string[]))
                    {
                        value = DataRow.SplitCell(raw);
                    }
                    else if (ft == typeof(int) && int.TryParse(raw, NumberStyles.Integer, FloatParseInfo, out int i))
                    {
                        value = i;
                    }
                    else if (ft == typeof(float) && float.TryParse(raw, NumberStyles.Float, FloatParseInfo, out float f))
                    {
                        value = f;
                    }
                    else
                    {
                        // Unparsable or unsupported values take the type's default, 0 for int and
                        // float, and only a non-empty cell in a column not also read as text is
                        // reported.
                        value = Activator.CreateInstance(ft);
                        if (raw.Length > 0 && !binding.mixed)
                        {
                            Error(line, "'" + raw + "' in " + Headers[binding.column] + " is not a " + ft.Name + " (" + binding.field.Name + ")");
                        }
                    }
                    binding.field.SetValue(row, value);
                }
            }

            private bool ResolveColumn(string field, out int column, out int item)
            {
                item = -1;
                // The exact field name is tried first, then the name with each type suffix
                // stripped in turn while no column is found.
                column = ColumnIndex(field);
                foreach (string suffix in new[] { "_int", "_float", "_cell" })
                {
                    if (column < 0 && field.EndsWith(suffix))
                    {
                        field = field.Substring(0, field.Length - suffix.Length);
                        column = ColumnIndex(field);
                    }
                }
                if (column >= 0)
                {
                    return true;
                }
                // Then a trailing positive number selects a list item: "cost_1_int" fails as
                // itself, strips to "cost_1", then binds column "cost" with item 0; "_0" never
                // matches.
                int underscore = field.LastIndexOf('_');
                if (underscore > 0 && int.TryParse(field.Substring(underscore + 1), out int n) && n > 0)
                {
                    column = ColumnIndex(field.Substring(0, underscore));
                    item = n - 1;
                }
                return column >= 0;
            }

            private bool Matches(DataRow row, string column, string value, bool exact)
            {
                string raw = row.GetString(column);
                // Exact compares the whole cell to value (null as ""), otherwise value must equal
                // one trimmed list entry; an unknown column reads null and never matches.
                return exact ? raw == (value ?? "") : Array.IndexOf(DataRow.SplitCell(raw), value) >= 0;
            }

            public string GetMatch(string column, string value)
            {
                // Returns the first key in file order, or null.
                foreach (string key in Keys)
                {
                    if (Matches(rows[key], column, value, true))
                    {
                        return key;
                    }
                }
                return null;
            }

            public string GetMatch(string column, string value, string column2, string value2)
            {
                foreach (string key in Keys)
                {
                    if (Matches(rows[key], column, value, true) && Matches(rows[key], column2, value2, true))
                    {
                        return key;
                    }
                }
                return null;
            }

            public void GetMatches(string column, string value, ref List<string> matches, bool exact = true)
            {
                // Results are appended without clearing, so the caller's list may already hold
                // keys; a null list is created.
                matches ??= new List<string>();
                foreach (string key in Keys)
                {
                    if (Matches(rows[key], column, value, exact))
                    {
                        matches.Add(key);
                    }
                }
            }

            public void GetListOfUniqueValues(string column, ref List<string> values)
            {
                // Collects whole-cell texts, not list items, in file order, skipping empty cells
                // and duplicates.
                values ??= new List<string>();
                foreach (string key in Keys)
                {
                    string value = rows[key].GetString(column);
                    if (!string.IsNullOrEmpty(value) && !values.Contains(value))
                    {
                        values.Add(value);
                    }
                }
            }

            public void GetAllMatches(List<KeyValuePair<string, string>> pairs, ref List<string> matches)
            {
                matches ??= new List<string>();
                foreach (string key in Keys)
                {
                    // With no pairs every key matches, since all stays true.
                    bool all = true;
                    foreach (KeyValuePair<string, string> pair in pairs)
                    {
                        all &= Matches(rows[key], pair.Key, pair.Value, true);
                    }
                    if (all)
                    {
                        matches.Add(key);
                    }
                }
            }

            // Draws one key weighted by weightColumn among the candidates (all keys when null), optionally filtered by column == value.
            public string GetWeightedMatch(string weightColumn, string column, string value, List<string> candidates)
            {
                // Rows whose weight is zero, negative or unparsable, and candidates not in the
                // sheet, are left out of the pool.
                List<string> pool = new List<string>();
                float total = 0f;
                foreach (string key in (IEnumerable<string>)candidates ?? Keys)
                {
                    if (!TryGetRow(key, out DataRow row) || (column != null && !Matches(row, column, value, true)))
                    {
                        continue;
                    }
                    float weight = row.GetFloat(weightColumn);
                    if (weight > 0f)
                    {
                        pool.Add(key);
                        total += weight;
                    }
                }
                // Weights 1 and 3 give a total of 4; a pick of 2.5 drops to 1.5 after the first
                // key and to -1.5 after the second, so the second key is chosen.
                float pick = UnityEngine.Random.value * total;
                foreach (string key in pool)
                {
                    pick -= rows[key].GetFloat(weightColumn);
                    if (pick <= 0f)
                    {
                        return key;
                    }
                }
                // The last pool key covers float rounding that leaves pick above zero; an empty
                // pool yields null.
                return pool.Count > 0 ? pool[pool.Count - 1] : null;
            }
        }

        public class DataSheetBase<TRow> : DataSheet where TRow : DataRow
        {
            internal override Type RowType => typeof(TRow);

            /// <summary>
            /// Unknown keys give a new empty row of the sheet's row type, as in GetRow.
            /// </summary>
            public new TRow this[string key] => (TRow)GetRow(key);

            public bool TryGetValue(string key, out TRow row)
            {
                bool found = TryGetRow(key, out DataRow data);
                // row is null when the key is absent or its row is not a TRow.
                row = data as TRow;
                return found;
            }
        }

        public static class DataSheet<TRow> where TRow : DataRow
        {
            /// <summary>
            /// Looked up on each access through the row-type registry, so it is null until a sheet
            /// of TRow has been loaded.
            /// </summary>
            public static DataSheet Sheet => SheetOfRow(typeof(TRow));

            public static void GetMatches(string column, string value, ref List<string> matches, bool exact = true)
            {
                Sheet.GetMatches(column, value, ref matches, exact);
            }
        }

        public class DataRow
        {
            public string id;
            internal DataSheet sheet;
            internal string[] cells;

            internal static string[] SplitCell(string raw)
            {
                // A blank or null cell gives an empty array; inner empty items are kept, "a;;b"
                // giving "a", "", "b".
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return Array.Empty<string>();
                }
                string[] list = raw.Split(CellSeparator);
                for (int i = 0; i < list.Length; i++)
                {
                    list[i] = list[i].Trim();
                }
                return list;
            }

            public string this[string column] => GetString(column);

            internal string GetString(string column)
            {
                int index = sheet.ColumnIndex(column);
                // Column 0 returns the trimmed key, unknown columns null, and padded null cells
                // "".
                return index < 0 ? null : (index == 0 ? id : cells[index] ?? "");
            }

            public string[] GetCell(string column)
            {
                return SplitCell(GetString(column));
            }

            public float GetFloat(string column)
            {
                // An unknown column or unparsable text reads as 0.
                float.TryParse(GetString(column), NumberStyles.Float, FloatParseInfo, out float value);
                return value;
            }

            public IEnumerable<KeyValuePair<string, string[]>> GetCells()
            {
                // Column 0, blank cells and cells beyond the headers are skipped; each other cell
                // is returned split into its list items.
                for (int c = 1; c < cells.Length && c < sheet.Headers.Length; c++)
                {
                    if (!string.IsNullOrWhiteSpace(cells[c]))
                    {
                        yield return new KeyValuePair<string, string[]>(sheet.Headers[c], SplitCell(cells[c]));
                    }
                }
            }
        }
    }
}
