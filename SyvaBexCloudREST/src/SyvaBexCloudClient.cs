/*
 * Wraps a REST export service: each request is a plain GET URL built from a base address, an
 * endpoint name, a security token and URL-encoded query values, and each reply comes back as UTF-8
 * text or raw bytes. Authorize stores the token that later calls put in their query string, and
 * calls report failure through LastError instead of throwing, including error replies that start
 * with "E:". Tabular replies are tab-separated text that Table.Load turns into Columns and Rows of
 * typed Cells. Cell.GetValue converts each cell's text by its type name, and Parameter carries
 * typed filter values back out as text. Function lists are fetched lazily into two caches, and
 * URLEvent and DataEvent let callers watch each request URL and reply text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;

namespace SyvaBex.Cloud.REST
{
    /// <summary>
    /// A parsed export reply: named columns with type names, and rows whose cells follow the same
    /// column order.
    /// </summary>
    public class Table
    {
        public string Name { get; set; }

        public Column[] Columns { get; private set; }

        public Row[] Rows { get; private set; }

        /// <summary>
        /// Shared instance whose Columns and Rows stay null, so IsValid is false.
        /// </summary>
        static Table _invalid = new Table();
        public static Table Invalid {
            get {
                return _invalid;
            }
        }

        /// <summary>
        /// Header name to column position, filled by Load and AddColumn and used by every lookup by
        /// name.
        /// </summary>
        Dictionary<string, int> columnToIndex = new Dictionary<string, int>();

        /// <summary>
        /// True once a Load has completed, including one that read no lines at all.
        /// </summary>
        public bool IsValid {
            get {
                return (this.Columns != null) && (this.Rows != null);
            }
        }

        internal Table()
        {
            this.Name = "";
        }

        /// <summary>
        /// Builds a named table from reply text and never throws. Load's result is discarded here,
        /// so the outcome shows only through IsValid on the returned table.
        /// </summary>
        public static Table Parse(string tableName, string utf8Data)
        {
            var t = new Table { Name = tableName };
            t.Load(utf8Data); // sets IsValid in case of error
            return t;
        }

        /// <summary>
        /// Parses text whose first line is a header "#H&lt;TAB&gt;Name(type)&lt;TAB&gt;..." and
        /// whose later lines are rows. The first field of every line is a marker, and only the
        /// header's marker is checked. Returns false on malformed input or any exception, leaving
        /// Rows and Columns as they were, so a fresh table stays invalid. Text with no lines
        /// returns true with empty Columns and Rows, giving a valid empty table.
        /// </summary>
        public bool Load(string utf8Data)
        {
            try {
                var i = 0;
                var colList = new List<Column>();
                var rowList = new List<Row>();
                using (var sr = new StringReader(utf8Data))
                {
                    var line = "";
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Field 0 holds the line marker, so data fields start at index 1 in the
                        // header and in rows alike.
                        var cols = line.Split('\t');

                        if (i == 0)
                        {
                            // Only parse first header line
                            if (cols[0] != "#H")
                            {
                                return false;
                            }
                            // Cols[1..n] are Columns
                            for (var j = 1; j < cols.Length; j++)
                            {
                                var colStr = cols[j];
                                // For "Price(decimal)" the bracket is at 5, so the name is "Price"
                                // and the type is "decimal" once the closing bracket is trimmed. A
                                // field without '(' gives -1, and Substring(0, -1) throws, which
                                // the catch turns into false.
                                var indexBracket = colStr.IndexOf('(');
                                var typeStr = colStr.Substring(indexBracket + 1).Trim(')');
                                var name = colStr.Substring(0, indexBracket);
                                var col = new Column { Type = typeStr, Name = name };
                                // Rejects empty names and any type name that Column.DataType does
                                // not recognise.
                                if (!col.IsValid)
                                {
                                    return false;
                                }
                                // A repeated name keeps both columns, but the lookup points at the
                                // later one.
                                this.columnToIndex[col.Name] = colList.Count;
                                colList.Add(col);
                            }
                            // A header holding only the marker field defines no columns and fails.
                            if (colList.Count == 0)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // A row with more fields than there are columns fails the whole load.
                            // With 3 columns, a line of 5 fields (the marker plus 4) is rejected.
                            if (cols.Length - 1 > colList.Count)
                            {
                                return false;
                            }
                            // Cols[1..n] are rows
                            var cellList = new List<Cell>();
                            for (var j = 1; j < cols.Length; j++)
                            {
                                // Each cell copies its name and type from the column at the same
                                // position, shifted by one for the marker.
                                var type = colList[j - 1].Type;
                                var name = colList[j - 1].Name;
                                var cell = new Cell { StringValue = cols[j], Name = name, Type = type };
                                cellList.Add(cell);
                            }
                            // Short rows are padded with empty cells, which GetValue reads as 0,
                            // 0.00, false, DateTime.MinValue or "" depending on the type.
                            while (cellList.Count < colList.Count)
                            {
                                cellList.Add(new Cell { StringValue = "", Name = colList[cellList.Count].Name, Type = colList[cellList.Count].Type });
                            }
                            var row = new Row { Cells = cellList.ToArray () };
                            // Zero-based position among data lines; the header is not counted.
                            row.Index = rowList.Count;
                            rowList.Add(row);
                        }
                        i++;
                    }
                }
    			// Both arrays are assigned only after every line has parsed, so a failed load
    			// never exposes partial rows or columns.
    			this.Rows = rowList.ToArray();
    			this.Columns = colList.ToArray();
                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Column comes first, then row; both are zero-based, and values out of range throw
        /// IndexOutOfRangeException.
        /// </summary>
        public Cell this[int col, int row]
        {
            get
            {
                return this.Rows[row].Cells[col];
            }
        }

        /// <summary>
        /// An unknown column name throws KeyNotFoundException from the dictionary, as it also does
        /// in GetColumnByName and IsNumber.
        /// </summary>
        public Cell this[string col, int row]
		{
			get
			{
				return this.Rows [row].Cells [this.columnToIndex [col]];
			}
		}

		public Column GetColumnByName(string colName)
		{
			return this.Columns [this.columnToIndex [colName]];
		}
        
        /// <summary>
        /// Compares the type name case-insensitively, so "Int" and "DECIMAL" count as numbers,
        /// while bool and datetime do not.
        /// </summary>
        public bool IsNumber(string columnName)
        {
            var type = this.Columns[this.columnToIndex[columnName]].Type.ToLower();
            return (type == "int") || (type == "decimal");
        }

        /// <summary>
        /// Builds a new array in column order on every access.
        /// </summary>
        public string[] ColumnNames
        {
            get
            {
                var names = new string[this.Columns.Length];
                for (var i = 0; i < names.Length; i++)
                {
                    names[i] = this.Columns[i].Name;
                }
                return names;
            }
        }

		public override string ToString()
		{
			return Name + "/Valid: " + this.IsValid.ToString();
        }

        /// <summary>
        /// Appends a column by copying Columns into an array one longer, then maps the name to the
        /// last position. Existing rows keep their current cells; Row.AddCell extends a row
        /// separately. Columns must already be set by a successful Load.
        /// </summary>
        public Column AddColumn(string name, string type)
        {
            var cols = new Column[this.Columns.Length + 1];
            Array.Copy(this.Columns, cols, this.Columns.Length);
            this.Columns = cols;
            this.Columns[this.Columns.Length - 1] = new Column { Name = name, Type = type };
            this.columnToIndex[name] = this.Columns.Length - 1;
            return this.Columns[this.Columns.Length - 1];
        }
    }

    /// <summary>
    /// One data line of a Table: its Cells in column order, plus lazily built caches of converted
    /// values and of name-to-position lookups.
    /// </summary>
    public class Row
    {
        public int Index { get; internal set; }

        public Cell[] Cells { get; internal set; }

        /// <summary>
        /// Cached result of ItemArray; once built, AddCell keeps it in step instead of rebuilding
        /// it.
        /// </summary>
        object[] itemArray;

        /// <summary>
        /// Built on first use by ItemArray or the string indexer; null means it has not been built
        /// yet.
        /// </summary>
        Dictionary<string, int> columnToIndex;
        
        internal Row()
        {
        }

        /// <summary>
        /// Converts every cell with GetValue on first access and caches the array, so later changes
        /// to a cell's StringValue are not seen here. A cell whose text does not parse for its type
        /// makes that first access throw.
        /// </summary>
        public object[] ItemArray
        {
            get
            {
                // The index is created before the cache check and filled during conversion, so
                // BuildColumnIndex later finds it already built.
                if (this.columnToIndex == null)
                {
                    this.columnToIndex = new Dictionary<string, int>();
                }
                if (this.itemArray != null)
                {
                    return this.itemArray;
                }
                var ia = new object[this.Cells.Length];
                for (var i = 0; i < this.Cells.Length; i++)
                {
                    ia[i] = this.Cells[i].GetValue();
                    this.columnToIndex[this.Cells[i].Name] = i;
                }
                return this.itemArray = ia;
            }
        }


        /// <summary>
        /// Creates the name lookup once and returns at once if ItemArray has already created it. A
        /// repeated cell name maps to its last position.
        /// </summary>
        void BuildColumnIndex()
        {
            if (this.columnToIndex != null)
            {
                return;
            }
            this.columnToIndex = new Dictionary<string, int>();
            for (var i = 0; i < this.Cells.Length; i++)
            {
                this.columnToIndex[this.Cells[i].Name] = i;
            }
        }

        /// <summary>
        /// Finds a cell by name; an unknown name throws KeyNotFoundException.
        /// </summary>
        public Cell this[string column]
        {
            get
            {
                BuildColumnIndex();
                return this.Cells[this.columnToIndex[column]];
            }
        }

        /// <summary>
        /// Appends a cell whose type name and text come from the runtime type of value. It then
        /// extends ItemArray and the name index only if they were already built, so both caches
        /// keep matching Cells.
        /// </summary>
        public void AddCell(string name, object value)
        {
            var v = "";
            // Type names come from the full .NET name. "System.Int32" has its last dot at 6,
            // leaving "Int32", which becomes "int". "System.Decimal" stays "Decimal", which
            // GetValue still matches because it lowercases.
            var type = value.GetType().ToString();
            var i = type.LastIndexOf('.');
            if (i > 0)
            {
                type = type.Substring(i + 1).Replace("Int32", "int").Replace("Boolean", "bool");
            }
            // Only int, bool, string, DateTime and decimal values get text. Any other type leaves
            // the cell text empty, while the raw object still goes into ItemArray.
            if ((value.GetType() == typeof(int)) ||
                (value.GetType() == typeof(bool)) ||
                (value.GetType() == typeof(string)))
            {
                v = value.ToString();
            }
            else if (value.GetType() == typeof(DateTime))
            {
				// This is the pattern GetValue reads with ParseExact, so the text reads back to
				// the same DateTime, to the second.
				v = ((DateTime)value).ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (value.GetType() == typeof(decimal))
            {
                // Invariant culture keeps '.' as the decimal separator, which matches
                // decimal.Parse in GetValue.
                v = ((decimal)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // Add to Cells
            var cells = new Cell[this.Cells.Length + 1];
            Array.Copy(this.Cells, cells, this.Cells.Length);
            this.Cells = cells;
            this.Cells[this.Cells.Length - 1] = new Cell { Name = name, StringValue = v, Type = type };
            // Add to ItemArray
            if (this.itemArray != null)
            {
                var ia = new object[this.itemArray.Length + 1];
                Array.Copy(this.itemArray, ia, this.itemArray.Length);
                this.itemArray = ia;
                this.itemArray[this.itemArray.Length - 1] = value;
            }
            // Add to Column Index
            if (this.columnToIndex != null)
            {
                this.columnToIndex[name] = this.Cells.Length - 1;
            }
        }
    }
    
    /// <summary>
    /// A name and type-name pair describing a table column; the type name selects the runtime type
    /// used for conversion.
    /// </summary>
    public class Column
    {
        /// <summary>
        /// Valid only with a non-empty name and a type name that DataType maps to a runtime type.
        /// </summary>
        public bool IsValid {
            get {
                return (!string.IsNullOrEmpty(this.Name)) &&
                    (!string.IsNullOrEmpty(this.Type)) &&
                    (this.DataType != null);
            }
        }

        public string Name { get; internal set; }

        public string Type { get; internal set; }

        /// <summary>
        /// Matches the type name case-insensitively against five names; anything else, such as
        /// "float", gives null.
        /// </summary>
        public Type DataType {
            get {
                switch (this.Type.ToLower())
                {
                    case "int":
                        return typeof(int);
                    case "decimal":
                        return typeof(decimal);
                    case "string":
                        return typeof(string);
                    case "bool":
                        return typeof(bool);
                    case "datetime":
                        return typeof(DateTime);
                }
                return null;
            }
        }

        internal Column()
        {
            this.Name = "";
            this.Type = "";
        }

        public override string ToString()
        {
            return this.Name + "/" + this.Type + "/IsValid:" + this.IsValid.ToString();
        }
    }

    /// <summary>
    /// A column description plus the raw text of one value; the text is converted only when
    /// GetValue or Value is read.
    /// </summary>
    public class Cell : Column
    {
        public string StringValue { get; set; }
        internal Cell()
        {
            this.StringValue = "";
            // This default type name matches "string" once lowercased.
            this.Type = "String";
        }

        /// <summary>
        /// Converts StringValue by the lowercased type name. Empty text gives a default for the
        /// type, non-empty text that does not parse throws from the parser, and an unrecognised
        /// type returns null.
        /// </summary>
        public object GetValue()
        {
            switch (this.Type.ToLower())
            {
                case "int":
                    if (string.IsNullOrEmpty(this.StringValue))
                    {
                        return 0;
                    }
                    // int.Parse here uses the current culture, unlike the decimal and datetime
                    // cases.
                    return int.Parse(this.StringValue);
                case "decimal":
                    if (string.IsNullOrEmpty(this.StringValue))
                    {
                        return 0.00m;
                    }
                    return decimal.Parse(this.StringValue, System.Globalization.CultureInfo.InvariantCulture);
                case "string":
                    return this.StringValue;
                case "bool":
                    if (string.IsNullOrEmpty(this.StringValue))
                    {
                        return false;
                    }
                    return bool.Parse(this.StringValue);
                case "datetime":
                    if (string.IsNullOrEmpty(this.StringValue))
                    {
                        return DateTime.MinValue;
                    }
					// Requires exactly a four-digit year, two-digit month and day separated by
					// '/', then 24-hour time with seconds, as written by Row.AddCell and
					// Parameter.SetValue.
					return DateTime.ParseExact(this.StringValue, "yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// Recomputed on every read; nothing is cached.
        /// </summary>
        public object Value
        {
            get
            {
                return GetValue();
            }
        }

        public override string ToString()
        {
            return base.ToString() + "/Value: " + this.StringValue;
        }

        /// <summary>
        /// Applies format only to datetime and decimal cells, using invariant culture. For example,
        /// format "0.00" turns decimal 3.5 into "3.50". Other types, and an empty format, return
        /// the value's default ToString.
        /// </summary>
        public string FormatValue(string format)
        {
            if (string.IsNullOrEmpty(format))
            {
                return Value.ToString();
            }
            if (Type.ToLower() == "string")
            {
                return Value.ToString();
            }
            if (Type.ToLower() == "datetime")
            {
                return ((DateTime)Value).ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (Type.ToLower() == "decimal")
            {
                return ((decimal)Value).ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                return Value.ToString();
            }
        }
    }

    /// <summary>
    /// A typed filter value for an export call; SetValue stores each value as the text the request
    /// sends.
    /// </summary>
    public class Parameter : Cell
    {
        internal Parameter()
        {
        }

        /// <summary>
        /// Accepts a value only when its runtime type exactly matches the parameter's type name, so
        /// a boxed int for a "decimal" parameter is refused. On null, a mismatch or an unknown type
        /// it returns false and leaves StringValue unchanged.
        /// </summary>
        public bool SetValue(object value)
        {
            if (value == null)
            {
                return false;
            }
            switch (this.Type.ToLower())
            {
                case "int":
                    {
                        if (value.GetType() != typeof(int))
                        {
                            return false;
                        }
                        this.StringValue = value.ToString();
                    }
                    return true;
                case "bool":
                    {
                        if (value.GetType() != typeof(bool))
                        {
                            return false;
                        }
                        this.StringValue = value.ToString();
                    }
                    return true;
                case "decimal":
                    {
                        if (value.GetType() != typeof(decimal))
                        {
                            return false;
                        }
                        // Invariant text with any commas removed, so 1234.5m becomes "1234.5".
                        this.StringValue = ((decimal)value).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(",", "");
                    }
                    return true;
                case "string":
                    {
                        if (value.GetType() != typeof(string))
                        {
                            return false;
                        }
					this.StringValue = (string)value;
                    }
                    return true;
                case "datetime":
                    {
                        if (value.GetType() != typeof(DateTime))
                        {
                            return false;
                        }
                        // Same pattern that Cell.GetValue parses back.
                        this.StringValue = ((DateTime)value).ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    return true;
            }
            return false;
        }
    }


    /// <summary>
    /// Outcome of the client's last call: ErrorCode 0 means success, and any other value comes from
    /// the service reply or from the client's own error enums.
    /// </summary>
    public class LastError
    {
        public bool IsNoError {
            get {
                return this.ErrorCode == 0;
            }
        }

        public int ErrorCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
        public string AdditionalDetails { get; internal set; }

        public LastError()
        {
            this.ErrorCode = 0;
            this.ErrorMessage = "";
            this.AdditionalDetails = "";
        }

        /// <summary>
        /// ErrorMessage is the enum member's name as text.
        /// </summary>
        internal static LastError FromCloudResultCode(CloudResultCode code)
        {
            return new LastError { ErrorCode = (int)code, ErrorMessage = code.ToString() };
        }

        internal static LastError FromMobileErrorCode(MobileErrorCode code)
        {
            return new LastError { ErrorCode = (int)code, ErrorMessage = code.ToString() };
        }

        /// <summary>
        /// Reads an error reply made of "E:&lt;code&gt;", then a message line, then any number of
        /// detail lines. Text not starting with "E:" means success, and empty or null text means an
        /// unknown error. Exceptions are caught, so this never throws.
        /// </summary>
        internal static LastError Parse(string result)
        {
            try {
                var e = new LastError();
                if (string.IsNullOrEmpty(result))
                {
                    e.ErrorCode = (int)CloudResultCode.UnknownError;
                    e.ErrorMessage = "Unknown error";
                    return e;
                }
                // Anything else, such as a token or table data, is not an error reply.
                if (!result.StartsWith("E:"))
                {
                    e.ErrorCode = 0;
                    return e;
                }
                using (var sr = new StringReader(result))
                {
                    var line = "";
                    var k = 0;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (k == 0)
                        {
                            // Exactly two parts are required: "E:42" gives code 42, while "E:42:x"
                            // or "E:abc" give UnknownError.
                            var lineError = line.Split(':');
                            if (lineError.Length == 2)
                            {
                                var errorCode = 0;
                                if (Int32.TryParse(lineError[1], out errorCode))
                                {
                                    e.ErrorCode = errorCode;
                                }
                                else
                                {
                                    e.ErrorCode = (int)CloudResultCode.UnknownError;
                                }
                            }
                            else
                            {
                                e.ErrorCode = (int)CloudResultCode.UnknownError;
                            }
                        }
                        else if (k == 1)
                        {
                            // Only the second line becomes the message.
                            e.ErrorMessage = line;
                        }
                        else
                        {
                            // The third and later lines are joined, each keeping a trailing CRLF.
                            e.AdditionalDetails += line + "\r\n";
                        }
                        k++;
                    }
                }
                return e;
            }
            catch {
                return new LastError { ErrorCode = (int)CloudResultCode.UnknownError, ErrorMessage = "" };
            }
        }
    }

    /// <summary>
    /// Synchronous client: every download blocks the calling thread while it polls the pending
    /// request. Token must be set, normally by Authorize, because every export and download URL
    /// carries it.
    /// </summary>
    public class SyvaBexCloudClient
    {
        /// <summary>
        /// Every request URL is this base followed by an endpoint name and its query string.
        /// </summary>
        public const string URLBase = "http://api.formsvendor.example:12902/SyvaBexFormsCloud/";

        /// <summary>
        /// The whole body of a successful authorization reply, sent URL-encoded as the
        /// securityToken query value.
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// Replaced, never merged, by each SetLastError and ClearLastError call.
        /// </summary>
        public LastError LastError { get; private set; }

        /// <summary>
        /// Lazily loaded caches keyed by function name. Null means not loaded yet or the last load
        /// failed, so the next use tries again.
        /// </summary>
        Dictionary<string, CloudFunction> _dictAllFunctions;
        Dictionary<string, CloudFunction> _dictVisibleFunctions;
        /// <summary>
        /// Set only after a successful Authorize, so the parameterless Authorize can repeat it.
        /// </summary>
        string _userName = "";
        string _password = "";

        /// <summary>
        /// Turned into 10 ms waits, so the default of 10 allows up to 1000 waits, about ten
        /// seconds.
        /// </summary>
        public int DownloadTimeoutSeconds { get; set; }

        /// <summary>
        /// Used by the overloads that omit station and database, and added as Station and Database
        /// parameters by CallExportFunctionSync(CloudFunction).
        /// </summary>
        public string CurrentStation { get; set; }
        public string CurrentDatabase { get; set; }

        public SyvaBexCloudClient()
        {
            DownloadTimeoutSeconds = 10;
            // Starts with a no-error LastError, so callers can read it before any call.
            ClearLastError();
        }

        /// <summary>
        /// Stores the given object as it is. The enum overloads below build a LastError and return
        /// it, so callers can add AdditionalDetails.
        /// </summary>
        protected void SetLastError(LastError lastError)
        {
            this.LastError = lastError;
        }

        protected void ClearLastError()
        {
            this.LastError = new LastError();
        }

        protected LastError SetLastError(CloudResultCode code)
        {
            this.LastError = LastError.FromCloudResultCode(code);
            return this.LastError;
        }

        protected LastError SetLastError(MobileErrorCode code)
        {
            this.LastError = LastError.FromMobileErrorCode(code);
            return this.LastError;
        }

        /// <summary>
        /// Encodes one query value; every string placed into a request URL passes through here.
        /// </summary>
        protected static string UrlEncode(string input)
        {
            return WebUtility.UrlEncode(input);
        }

        // NOTE: Resulting Stream MUST be Disposed!!!
        protected Stream DownloadStreamSync(string url)
        {
            // Downloads the whole body into memory and returns it rewound; the caller owns the
            // stream and must dispose it. An "E:" error body, or a body under five bytes, sets
            // LastError but is still returned. A timeout or any other exception sets LastError and
            // returns null.
            try
            {
                OnURLEvent(new URLEventArgs(url));
                var req = WebRequest.Create(url);
                req.Method = "GET";
                // The request is polled every 10 ms, and after DownloadTimeoutSeconds * 100 polls
                // a TimeoutException ends the wait.
                var waitsLeft = DownloadTimeoutSeconds * 100;
                var task = req.GetResponseAsync();
                // Simple way to do a timeout, but will not cause download operation to actually stop      
                while (!task.IsCompleted)
                {
                    task.Wait(10);
                    if (--waitsLeft <= 0)
                    {
                        throw new TimeoutException();
                    }
                }
                var ms = new MemoryStream();
                using (var str = task.Result.GetResponseStream())
                {
                    str.CopyTo(ms);
                }
                var data = ms.ToArray();
                if (data.Length >= 5)
                {
                    // Only the first five bytes are decoded to test for the "E:" prefix; the full
                    // body is then decoded for LastError.Parse.
                    if (Encoding.UTF8.GetString(data, 0, 5).StartsWith("E:"))
                    {
                        // Read Error Defn
                        LastError e = LastError.Parse(UTF8GetString(data));
                        this.SetLastError(e);
                    }
                }
                else
                {
                    // Any body shorter than five bytes, including an empty one, is flagged as
                    // UnknownError yet still returned.
                    this.SetLastError(CloudResultCode.UnknownError);
                }
                // Rewinds after CopyTo so the caller reads from the start.
                ms.Seek(0, SeekOrigin.Begin);
                return ms;
            }
            catch (TimeoutException)
            {
                // Timeouts get their own code, so callers can tell them apart from other failures.
                SetLastError(MobileErrorCode.DownloadTimeout);
                return null;
            }
            catch (Exception e)
            {
                // The exception message goes into AdditionalDetails of the new error.
                SetLastError(MobileErrorCode.DownloadFailed).AdditionalDetails = e.Message;
                return null;
            }
        }

        protected byte[] DownloadDataSync(string url)
        {
            return DownloadDataSync(url, null, null);
        }

        /// <summary>
        /// Same download and timeout logic as DownloadStreamSync, but it returns a byte array: the
        /// body on success, the body of an "E:" error reply as well, and an empty array on a
        /// timeout or exception. Short bodies do not set an error here.
        /// </summary>
        protected byte[] DownloadDataSync(string url, string userName, string password)
        {
            try
            {
                OnURLEvent(new URLEventArgs(url));
                var req = WebRequest.Create(url);
                req.Method = "GET";
                // The header is added only when both name and password are non-empty; its value is
                // "Basic " plus the Base64 of the UTF-8 bytes of "name:password".
                if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
                {
                    var encodedString = Encoding.UTF8.GetBytes(userName + ":" + password);
                    req.Headers["Authorization"] = "Basic " + Convert.ToBase64String(encodedString);
                }
                var waitsLeft = DownloadTimeoutSeconds * 100;
                var task = req.GetResponseAsync();
                // Simple way to do a timeout, but will not cause download operation to actually stop      
                while (!task.IsCompleted)
                {
                    task.Wait(10);
                    if (--waitsLeft <= 0)
                    {
                        throw new TimeoutException();
                    }
                }
                using (var ms = new MemoryStream())
                {
                    using (var str = task.Result.GetResponseStream())
                    {
                        str.CopyTo(ms);
                    }
                    ms.Seek(0, SeekOrigin.Begin);
                    byte[] data = ms.ToArray();
                    // Bodies under five bytes skip the error check.
                    if (data.Length >= 5)
                    {
                        if (Encoding.UTF8.GetString(data, 0, 5).StartsWith("E:"))
                        {
                            // Read Error Defn
                            LastError error = LastError.Parse(UTF8GetString(data));
                            this.SetLastError(error);
                        }
                    }
                    return data;
                }
            }
            catch (TimeoutException)
            {
                SetLastError(MobileErrorCode.DownloadTimeout);
                return new byte[0];
            }
            catch (Exception e)
            {
                SetLastError(MobileErrorCode.DownloadFailed).AdditionalDetails = e.Message;
                return new byte[0];
            }
        }

        /// <summary>
        /// Decodes the body as UTF-8 and raises DataEvent with the text, or with an empty string
        /// when the download failed or returned nothing.
        /// </summary>
        protected string DownloadDataSyncUTF8(string url)
        {
            var data = DownloadDataSync(url);
            if (data.Length == 0)
            {
                OnDataEvent(new DataEventArgs(""));
                return "";
            }
            var s = UTF8GetString(data);
            OnDataEvent(new DataEventArgs(s));
            return s;
        }

        protected static string UTF8GetString(byte[] data)
        {
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        void SortFunctions(List<CloudFunction> list)
        {
            // Orders by Category, then by DisplayName within a category, using culture-sensitive
            // string comparison.
            list.Sort((CloudFunction x, CloudFunction y) => { var v = x.Category.CompareTo(y.Category); return v != 0 ? v : x.DisplayName.CompareTo(y.DisplayName); });
        }

        /// <summary>
        /// Loads each cache that is still null, under a lock on the client, so concurrent callers
        /// do not both fill it. A failed load sets the cache back to null so the next call tries
        /// again.
        /// </summary>
        void InitFunctions()
        {
            lock (this)
            {
                if (_dictVisibleFunctions == null)
                {
                    _dictVisibleFunctions = new Dictionary<string, CloudFunction>();
                    // The visible list comes from the EnumFunctions export, the full list from
                    // EnumAllFunctions.
                    if (!InitFunctions(_dictVisibleFunctions, "EnumFunctions"))
                    {
                        _dictVisibleFunctions = null;
                    }
                }
                if (_dictAllFunctions == null)
                {
                    _dictAllFunctions = new Dictionary<string, CloudFunction>();
                    if (!InitFunctions(_dictAllFunctions, "EnumAllFunctions"))
                    {
                        _dictAllFunctions = null;
                    }
                }
            }
        }

        /// <summary>
        /// Authorize using the Client's UserName and Password properties
        /// </summary>
        /// <returns>If Error, LastError property has details</returns>
        public bool Authorize()
        {
            // _userName is set only by a successful Authorize(userName, password), so until then
            // this fails with UserNameMissing.
            if (string.IsNullOrEmpty(_userName))
            {
                SetLastError(MobileErrorCode.UserNameMissing);
                return false;
            }
            return Authorize(_userName, _password);
        }

        /// <summary>
        /// Authorize using the given UserName and Password
        /// </summary>
        /// <returns><c>true</c>, if authorize was successful, <c>false</c> otherwise.</returns>
        /// <param name="userName">User name.</param>
        /// <param name="password">Password.</param>
        public bool Authorize(string userName, string password)
        {
            try
            {
                // Clears the stored credentials, current station and database, and both function
                // caches before the request, so a failed attempt leaves the client without them.
                // Token is replaced only on success, or emptied on an exception.
                _userName = _password = "";
                CurrentDatabase = CurrentStation = "";
                _dictAllFunctions = _dictVisibleFunctions = null;
                ClearLastError();
                var url = SyvaBexCloudClient.URLBase + "Authorization2";

                // DownloadDataSync returns an empty array on any download failure, and below that
                // empty text is reported as SecurityError in place of the download error.
                var s = UTF8GetString(DownloadDataSync(url, userName, password));
                OnDataEvent(new DataEventArgs(s));
                if (string.IsNullOrEmpty(s))
                {
                    SetLastError(CloudResultCode.SecurityError);
                    return false;
                }
                // A reply not starting with "E:" counts as success, and the whole reply becomes
                // the token.
                LastError e = LastError.Parse(s);
                if (e.IsNoError)
                {
                    this.Token = s;
                    this.ClearLastError();
                    _userName = userName;
                    _password = password;
                    return true;
                }
                SetLastError(e);
                return false;
            }
            catch (Exception e)
            {
                Token = "";
                SetLastError(MobileErrorCode.UnknownError).AdditionalDetails = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends an Export request and returns the reply text, or "" on failure. A filter is added
        /// only when both arrays are non-null and equal in length; otherwise none is sent. Each
        /// name and value is URL-encoded and pairs are joined by ';', so names {"Station","Id"}
        /// with values {"A","5"} give "&amp;filter=Station=A;Id=5".
        /// </summary>
        public string CallExportFunctionSync(string functionName, string[] paramNames, string[] paramValues)
        {
            ClearLastError();
            try
            {
                var url = SyvaBexCloudClient.URLBase + "Export?securityToken=" + UrlEncode(this.Token) +
                    "&functionName=" + UrlEncode(functionName);
                if ((paramNames != null) && (paramValues != null) && (paramNames.Length == paramValues.Length))
                {
                    url += "&filter=";
                    for (var i = 0; i < paramNames.Length; i++)
                    {
                        url += UrlEncode(paramNames[i]) + "=" + UrlEncode(paramValues[i]);
                        if (i < (paramNames.Length - 1))
                        {
                            url += ";";
                        }
                    }
                }
                return DownloadDataSyncUTF8(url);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Only builds the URL: nothing is downloaded and LastError is not touched, which holds for
        /// the other Get...Url methods too.
        /// </summary>
        public string GetProductImageUrl(string station, string database, int productID, int imageIndex)
        {
            return SyvaBexCloudClient.URLBase + "DownloadProductImage?securityToken=" + UrlEncode(Token) +
                "&station=" + UrlEncode(station) +
                "&database=" + UrlEncode(database) +
                "&productID=" + productID.ToString() +
                "&imageIndex=" + imageIndex.ToString();
        }
        /// <summary>
        /// Returns the raw image bytes, or an empty array on failure; an error reply comes back as
        /// its text bytes, with LastError set.
        /// </summary>
        public byte[] DownloadProductImageData(string station, string database, int productID, int imageIndex)
        {
            ClearLastError();
            var url = GetProductImageUrl(station, database, productID, imageIndex);
            return DownloadDataSync(url);
        }

        public string GetCategoryImageUrl(string station, string database, string category)
        {
            return SyvaBexCloudClient.URLBase + "DownloadCategoryImage?securityToken=" + UrlEncode(Token) +
                "&station=" + UrlEncode(station) +
                "&database=" + UrlEncode(database) +
                "&category=" + UrlEncode(category);
        }

        public byte[] DownloadCategoryImageData(string station, string database, string category)
        {
            ClearLastError();
            var url = GetCategoryImageUrl(station, database, category);
            return DownloadDataSync(url);
        }


        public string GetPDFUrl(string station, string database, int documentID)
        {
            return SyvaBexCloudClient.URLBase + "DownloadDocumentPDF?securityToken=" + UrlEncode(Token) +
                "&station=" + UrlEncode(station) +
                "&database=" + UrlEncode(database) +
                "&documentID=" + documentID.ToString();
        }

        public byte[] DownloadPDFData(string station, string database, int documentID)
        {
            ClearLastError();
            var url = GetPDFUrl(station, database, documentID);
            return DownloadDataSync(url);
        }

        /// <summary>
        /// Both CurrentStation and CurrentDatabase must be set; otherwise this returns an empty
        /// array with CurrentStationOrDatabaseMissing. The same rule holds for the single-argument
        /// overloads below, which return "" or an empty array.
        /// </summary>
        public byte[] DownloadPDFData(int documentID)
        {
            if (string.IsNullOrEmpty(CurrentStation) || string.IsNullOrEmpty(CurrentDatabase))
            {
                SetLastError(MobileErrorCode.CurrentStationOrDatabaseMissing);
                return new byte[0];
            }
            return DownloadPDFData(CurrentStation, CurrentDatabase, documentID);
        }

        /// <summary>
        /// Any reply other than "true" in any letter case, including an error reply or the empty
        /// text of a failed download, counts as offline.
        /// </summary>
        public bool IsStationOnline(string station)
        {
            ClearLastError();
            try
            {
                var url = SyvaBexCloudClient.URLBase + "IsStationOnline?securityToken=" + UrlEncode(this.Token) +
                                "&station=" + UrlEncode(station);
                var reply = DownloadDataSyncUTF8(url);
                return (reply.ToLower() == "true");
            }
            catch (Exception e)
            {
                SetLastError(MobileErrorCode.UnknownError).AdditionalDetails = e.Message;
                return false;
            }
        }

        public string GetProductImageUrl(int productID, int imageIndex)
        {
            if (string.IsNullOrEmpty(CurrentDatabase) || string.IsNullOrEmpty(CurrentStation))
            {
                SetLastError(MobileErrorCode.CurrentStationOrDatabaseMissing);
                return "";
            }
            return GetProductImageUrl(CurrentStation, CurrentDatabase, productID, imageIndex);
        }

        public string GetCategoryImageUrl(string category)
        {
            if (string.IsNullOrEmpty(CurrentDatabase) || string.IsNullOrEmpty(CurrentStation))
            {
                SetLastError(MobileErrorCode.CurrentStationOrDatabaseMissing);
                return "";
            }
            return GetCategoryImageUrl(CurrentStation, CurrentDatabase, category);
        }

        public string GetPDFUrl(int documentID)
        {
            if (string.IsNullOrEmpty(CurrentDatabase) || string.IsNullOrEmpty(CurrentStation))
            {
                SetLastError(MobileErrorCode.CurrentStationOrDatabaseMissing);
                return "";
            }
            return GetPDFUrl(CurrentStation, CurrentDatabase, documentID);
        }

        public byte[] DownloadProductImageData(int productID, int imageIndex)
        {
            if (string.IsNullOrEmpty(CurrentDatabase) || string.IsNullOrEmpty(CurrentStation))
            {
                SetLastError(MobileErrorCode.CurrentStationOrDatabaseMissing);
                return new byte[0];
            }
            return DownloadProductImageData(CurrentStation, CurrentDatabase, productID, imageIndex);
        }

        public byte[] DownloadCategoryImageData(string category)
        {
            if (string.IsNullOrEmpty(CurrentDatabase) || string.IsNullOrEmpty(CurrentStation))
            {
                SetLastError(MobileErrorCode.CurrentStationOrDatabaseMissing);
                return new byte[0];
            }
            return DownloadCategoryImageData(CurrentStation, CurrentDatabase, category);
        }

        /// <summary>
        /// Downloads export text and parses it into a table named after the function. An "E:" reply
        /// fails the header check and gives an invalid table. An empty reply after a failed
        /// download parses as a valid table with no columns or rows, so LastError, not IsValid,
        /// shows that failure.
        /// </summary>
        public Table ExportTableSync(string functionName, string[] parameters, string[] values)
        {
            ClearLastError();
            var utf8Data = CallExportFunctionSync(functionName, parameters, values);
            var table = new Table { Name = functionName };
            table.Load(utf8Data);
            return table;
        }

        /// <summary>
        /// Passes each parameter's Name and StringValue as filter pairs in array order; null
        /// parameters means no filter.
        /// </summary>
        public Table ExportTableSync(string functionName, Parameter[] parameters)
        {
            ClearLastError();
            string[] parameterNames = null;
            string[] parameterValues = null;
            if (parameters != null)
            {
                parameterNames = new string[parameters.Length];
                parameterValues = new string[parameters.Length];
                for (var i = 0; i < parameterNames.Length; i++)
                {
                    parameterNames[i] = parameters[i].Name;
                    parameterValues[i] = parameters[i].StringValue;
                }
            }
            return ExportTableSync(functionName, parameterNames, parameterValues);
        }

        /// <summary>
        /// Sends Station and Database first when they are set, then the function's own parameters
        /// in their order.
        /// </summary>
        public Table CallExportFunctionSync(CloudFunction function)
        {
            ClearLastError();
            var parameterList = new List<Parameter>();
            if (!string.IsNullOrEmpty(this.CurrentStation))
            {
                parameterList.Add(new Parameter { Name = "Station", Type = "string", StringValue = this.CurrentStation });
            }
            if (!string.IsNullOrEmpty(this.CurrentDatabase))
            {
                parameterList.Add(new Parameter { Name = "Database", Type = "string", StringValue = this.CurrentDatabase });
            }
            foreach (Parameter p in function.Parameters)
            {
                parameterList.Add(p);
            }
            return this.ExportTableSync(function.Name, parameterList.ToArray());
        }
        
        /// <summary>
        /// Reads stations from the EnumStations export. The table must have Station and Description
        /// columns; otherwise the lookup throws and this returns an empty array with UnknownError.
        /// </summary>
        public CloudStation[] GetStations()
        {
            ClearLastError();
            try {
                var ret = new List<CloudStation>();
                var table = ExportTableSync("EnumStations", null);
                if (!table.IsValid)
                {
                    return ret.ToArray();
                }
                foreach (Row row in table.Rows)
                {
                    ret.Add(new CloudStation { Station = row["Station"].StringValue, Description = row["Description"].StringValue });
                }
                return ret.ToArray();
            }
            catch (Exception e)
            {
                SetLastError(MobileErrorCode.UnknownError).AdditionalDetails = e.Message;
                return new CloudStation[0];
            }
        }

        /// <summary>
        /// Takes each row's first cell as a database name, whatever that column is called.
        /// </summary>
        public string[] GetDatabases(string station)
        {
            ClearLastError();
            try {
                var table = ExportTableSync("EnumDatabases", new string[] { "Station" }, new string[] { station });
                if(!table.IsValid)
                {
                    return new string[0];
                }
                var dbs = new string[table.Rows.Length];
                for (var i = 0; i < dbs.Length; i++)
                {
                    dbs[i] = table.Rows[i].Cells [0].StringValue;
                }
                return dbs;
            }
            catch (Exception e)
            {
                SetLastError(MobileErrorCode.UnknownError).AdditionalDetails = e.Message;
                return new string[0];
            }
        }

        /// <summary>
        /// Fills dict from the named enumeration; a later function with the same name replaces an
        /// earlier one.
        /// </summary>
        bool InitFunctions(Dictionary<string, CloudFunction> dict, string enumFunctionName)
        {
            var list = GetFunctions(enumFunctionName);
            if (list == null)
            {
                return false;
            }
            foreach (CloudFunction f in list)
            {
                dict[f.Name] = f;
            }
            return true;
        }

        /// <summary>
        /// Returns the cached full function list, sorted, or an empty array when loading failed.
        /// </summary>
        public CloudFunction[] GetAllFunctions()
        {
            InitFunctions();
            var ret = new List<CloudFunction>();
            if (_dictAllFunctions != null)
            {
                foreach (KeyValuePair<string, CloudFunction> f in _dictAllFunctions)
                {
                    ret.Add(f.Value);
                }
                SortFunctions(ret);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Same as GetAllFunctions, but for the visible list.
        /// </summary>
        public CloudFunction[] GetVisibleFunctions()
        {
            InitFunctions();
            var ret = new List<CloudFunction>();
            if (_dictVisibleFunctions != null)
            {
                foreach (KeyValuePair<string, CloudFunction> f in _dictVisibleFunctions)
                {
                    ret.Add(f.Value);
                }
                SortFunctions(ret);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Turns each row of the enumeration table into a CloudFunction, reading the columns
        /// FunctionName, DisplayName, Category and Parameters. Returns null on an invalid table or
        /// any exception, and InitFunctions treats that as a failed load.
        /// </summary>
        CloudFunction[] GetFunctions(string enumFunctionName)
        {
            ClearLastError();
            try {
                var table = ExportTableSync(enumFunctionName, null);
                if (!table.IsValid)
                {
                    return null;
                }
                var ret = new List<CloudFunction>();
                foreach (Row row in table.Rows)
                {
                    var cloudFunction = new CloudFunction { Name = row["FunctionName"].StringValue,
                                                            DisplayName = row["DisplayName"].StringValue,
                                                            Category = row["Category"].StringValue };
                    // Parameters is a ';'-separated list such as "From(datetime);Count(int)",
                    // which yields From of type datetime and Count of type int. Entries without
                    // '(' are skipped, so an empty cell adds none.
                    var parameters = row["Parameters"].StringValue.Split(';');
                    for (var k = 0; k < parameters.Length; k++)
                    {
                        var i = parameters[k].IndexOf('(');
                        if (i >= 0)
                        {
                            var pName = parameters[k].Substring(0, i);
                            var pType = parameters[k].Substring(i + 1).TrimEnd(')');
                            var parameter = new Parameter { Name = pName,
                                                            Type = pType,
                                StringValue = "" };
                            cloudFunction.AddParameter(parameter);

                        }
                    }
                    ret.Add(cloudFunction);
                }
                return ret.ToArray();
            }
            catch (Exception e)
            {
                SetLastError(MobileErrorCode.UnknownError).AdditionalDetails = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Looks a function up by exact name, in the full list when all is true and otherwise in
        /// the visible list. Returns null if loading failed or the name is unknown, and an unknown
        /// name sets no error.
        /// </summary>
        public CloudFunction GetFunction(string name, bool all)
        {
            ClearLastError();
            InitFunctions();
            // LastError reflects only the last enumeration fetched during this call, so the null
            // check on the chosen cache below is still needed.
            if (!this.LastError.IsNoError)
            {
                return null;
            }
            CloudFunction cloudFunction = null;
            Dictionary<string, CloudFunction> d = all ? _dictAllFunctions : _dictVisibleFunctions;
            if (d == null)
            {
                return null;
            }
            if (!d.TryGetValue(name, out cloudFunction))
            {
                cloudFunction = null;
            }
            return cloudFunction;
        }

        /// <summary>
        /// URLEvent fires with each request URL before the request is sent; DataEvent fires with
        /// reply text from DownloadDataSyncUTF8 and Authorize.
        /// </summary>
        public event EventHandler<URLEventArgs> URLEvent;
        public event EventHandler<DataEventArgs> DataEvent;

        protected virtual void OnURLEvent(URLEventArgs e)
        {
            try {
                // The handler is copied to a local before the null check, so an unsubscribe on
                // another thread cannot null it between the check and the call. Exceptions thrown
                // by handlers are swallowed.
                var eh = this.URLEvent;
                if (eh != null)
                {
                    eh(this, e);
                }
            }
            catch { /* Never Report an Exception from the Client */ }
        }

        /// <summary>
        /// Same handling as OnURLEvent. A handler may change UTF8Data, but the client keeps using
        /// its own copy of the text.
        /// </summary>
        protected virtual void OnDataEvent(DataEventArgs e)
        {
            try {
                var eh = this.DataEvent;
                if (eh != null)
                {
                    eh(this, e);
                }
            }
            catch { /* Never Report an Exception from the Client */ }
        }
    }

    /// <summary>
    /// Carries reply text to DataEvent handlers.
    /// </summary>
    public class DataEventArgs : EventArgs {
        public string UTF8Data { get; set; }
        internal DataEventArgs(string data) {
            this.UTF8Data = data;
        }
    }

    /// <summary>
    /// Carries a request URL to URLEvent handlers, who can only read it.
    /// </summary>
    public class URLEventArgs : EventArgs {
        public string URL { get; private set; }
        internal URLEventArgs(string url) {
            this.URL = url;
        }
    }

    /// <summary>
    /// One row of the EnumStations export, holding its Station and Description cells as text.
    /// </summary>
    public class CloudStation
    {
        public string Station { get; set; }
        public string Description { get; set; }

        internal CloudStation()
        {
        }
        public override string ToString()
        {
            return this.Station + "/" + this.Description;
        }
    }

}
