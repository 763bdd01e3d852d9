/*
 * Collects the values of one directory attribute from every object an LDAP filter matches and
 * writes them, one per line, to a text file. WriteFile drives each run. It calls RunSearch, which
 * fills a one-column DataTable through ResultTableAddValue, and then writes every row of that
 * table out. The column is the table's primary key, so repeated values are dropped. For the
 * default attribute, ResultTableAddValue also strips SMTP prefixes and skips X400 values. Settings
 * come from the constructors or the write-only properties and must be set before WriteFile, and
 * simulate mode replaces the directory query with fixed sample values.
 */
using System;
using System.Data;
using System.DirectoryServices;
using System.IO;

namespace ADReader
{
    public class ADReader
    {
        #region fields
        /// <summary>
        /// The default filter and key go together: the filter matches objects that have any
        /// proxyaddresses value, and the key picks that attribute's values out of each result.
        /// </summary>
        private const string searchDefaultFilter = "(proxyaddresses=*)";
        private const string defaultKey = "proxyaddresses";
        private const string defaultFileName = "admaillist.csv";
        public const string result_Message_NothingFound = "no entries found";
        private const string tabSearchResult = "SearchResult";
        /// <summary>
        /// Appended to every stored entry; because it is empty by default, each output line holds
        /// only the value.
        /// </summary>
        private const string defaultLineDelimiter = "";
        /// <summary>
        /// Both letter cases of the prefix are listed because the StartsWith and Replace calls that
        /// use them are case-sensitive.
        /// </summary>
        private const string prefix_SMTP = "SMTP:";
        private const string prefix_smtp = "smtp:";
        private const string prefix_X400 = "X400:";

        /// <summary>
        /// Command-line prefixes read by Program; the setting's value follows the equals sign,
        /// while /debug and /simulate are matched as whole arguments.
        /// </summary>
        public const string Arg_Key_Property = @"/key=";
        public const string Arg_Filter = @"/filter=";
        public const string Arg_Path = @"/path=";
        public const string Arg_File = @"/file=";
        public const string Arg_Debug = @"/debug";
        public const string Arg_Simulate = @"/simulate";

        /// <summary>
        /// The search root is an entry with an empty path, the directory's default naming
        /// context; only Filter is set besides, so the scope is the DirectorySearcher default.
        /// </summary>
        DirectorySearcher dirSearcher = new DirectorySearcher(new DirectoryEntry());

        private string _searchFilter = searchDefaultFilter;
        private string _key = defaultKey;
        private string _fileName = defaultFileName;
        /// <summary>
        /// Read when the instance is created, so later changes of the working directory do not move
        /// the default output folder.
        /// </summary>
        private string _path = Environment.CurrentDirectory;
        private string _lineDelimiter = defaultLineDelimiter;

        private DataTable _dtResult;
        /// <summary>
        /// The single column of the result table; RunSearch makes it the primary key, so adding a
        /// value that already exists throws ConstraintException, which ResultTableAddValue turns
        /// into a skip.
        /// </summary>
        private DataColumn dcEntry = new DataColumn("Entry", typeof(string));

        private bool _simulate = false;
        private bool _writeMessages = false;
        #endregion
        #region properties
        public bool WriteMessages { get { return this._writeMessages; } set { this._writeMessages = value; } }
        /// <summary>
        /// Write-only settings that take effect on the next WriteFile, because RunSearch and
        /// WriteFile read the fields on every run.
        /// </summary>
        public string Key { set { this._key = value; } }
        public string SearchFilter { set { this._searchFilter = value; } }
        public string Path { set { this._path = value; } }
        public string Filename { set { this._fileName = value; } }
        public bool Simulate { set { _simulate = value; } }
        #endregion
        #region constructors
        public ADReader() { }
        /// <summary>
        /// Fields that are not passed keep their defaults; for example, this overload still writes
        /// admaillist.csv in the current directory.
        /// </summary>
        public ADReader(string Key, string SearchFilter)
        {
            this._key = Key;
            this._searchFilter = SearchFilter;
        }

        public ADReader(string Key, string SearchFilter, string FileName)
        {
            this._key = Key;
            this._searchFilter = SearchFilter;
            this._fileName = FileName;
        }

        public ADReader(string Key, string SearchFilter, string FileName, string Path)
        {
            this._key = Key;
            this._searchFilter = SearchFilter;
            this._fileName = FileName;
            this._path = Path;
        }

        public ADReader(string Key, string SearchFilter, string FileName, string Path, string LineDelimiter)
        {
            this._key = Key;
            this._searchFilter = SearchFilter;
            this._fileName = FileName;
            this._path = Path;
            this._lineDelimiter = LineDelimiter;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Writes the collected entries to the file named by _path and _fileName joined with a
        /// backslash, overwriting any existing file, then prints the count. Errors are printed
        /// rather than thrown.
        /// </summary>
        public void WriteFile()
        {
            int itemsToFile = 0;
            if (this.RunSearch())
            {
                string path = this._path + @"\" + this._fileName;

                if (this._writeMessages)
                {
                    Console.WriteLine(@"writing to file '" + path + "'");
                }

                try
                {
                    StreamWriter sw = new StreamWriter(path, false);
                    try
                    {
                        sw.AutoFlush = true;
                        // Rows come out in the order ResultTableAddValue accepted them.
                        foreach (DataRow dr in this._dtResult.Rows)
                        {
                            sw.WriteLine(dr[this.dcEntry].ToString());
                            itemsToFile++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A write error ends the loop early; itemsToFile then holds only the lines
                        // written before it, and the finally block still closes the file.
                        Console.WriteLine(ex.GetType() + ": " + ex.Message);
                    }
                    finally
                    {
                        if (sw != null) sw.Close();
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    Console.WriteLine(ex.GetType() + ": " + ex.Message);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.GetType() + ": " + ex.Message);
                }
            }
            else
            {
                // Reached both when nothing matched and when RunSearch caught an exception; the
                // count printed below is then 0.
                Console.WriteLine(result_Message_NothingFound);
            }
            Console.WriteLine("entries written: " + itemsToFile);
        }
        #endregion
        #region private methods
        /// <summary>
        /// Fills _dtResult and returns whether it holds at least one row; any exception is printed
        /// and yields false, and rows added before the failure stay in the table.
        /// </summary>
        private bool RunSearch()
        {
            string val = string.Empty;

            if (this._writeMessages) Console.WriteLine("starting active directory search...");

            try
            {
                // The first run builds the table with the entry column as its primary key; later
                // runs on the same instance clear the rows and keep that schema.
                if (this._dtResult == null)
                {
                    this._dtResult = new DataTable(tabSearchResult);
                    this._dtResult.Columns.Add(this.dcEntry);
                    this._dtResult.PrimaryKey = new DataColumn[1] { this.dcEntry };
                }
                else
                {
                    this._dtResult.Clear();
                }

                this.dirSearcher.Filter = this._searchFilter;
                if (this._simulate)
                {
                    Console.WriteLine("simulation active => no active directory access.");
                    Console.WriteLine("simulation active => using test e-mails:");
                    this.ResultTableAddValue("test_1@test.test");
                    this.ResultTableAddValue("test_1@test.test");
                    this.ResultTableAddValue("smtp:test_2@test.test");
                    this.ResultTableAddValue("smtp:test_3@test.test");
                    this.ResultTableAddValue("SMTP:test_3@test.test");
                    this.ResultTableAddValue("X400:blabla /cn:whatsoever");
                }
                else
                {
                    using (SearchResultCollection colResults = dirSearcher.FindAll())
                    {
                        if (this._writeMessages) Console.WriteLine("entries found: " + colResults.Count);
                        for (int i = 0; i < colResults.Count; i++)
                        {
                            // Property names are compared with _key using ordinal, case-sensitive
                            // string equality.
                            foreach (string propName in colResults[i].Properties.PropertyNames)
                            {
                                if (propName == this._key)
                                {
                                    // The value is read through the DirectoryEntry bound to the
                                    // result, not from the result's own property collection; a
                                    // missing or null value becomes an empty string, which is
                                    // still added as an entry.
                                    if (colResults[i].GetDirectoryEntry().Properties[propName] == null || colResults[i].GetDirectoryEntry().Properties[propName].Value == null)
                                    {
                                        val = string.Empty;
                                    }
                                    else
                                    {
                                        val = colResults[i].GetDirectoryEntry().Properties[propName].Value.ToString();
                                    }

                                    // A multi-valued attribute comes back as object[], whose
                                    // ToString is the type name System.Object[]; matching that
                                    // name detects the array, and each element is then added
                                    // separately.
                                    if (val == typeof(object[]).ToString())
                                    {
                                        for (int ii = 0; ii <= ((object[])colResults[i].GetDirectoryEntry().Properties[propName].Value).GetUpperBound(0); ii++)
                                        {
                                            val = ((object[])colResults[i].GetDirectoryEntry().Properties[propName].Value)[ii].ToString();
                                            this.ResultTableAddValue(val);
                                        }
                                    }
                                    else if (val == typeof(byte[]).ToString())
                                    {
                                        // A byte array is split the same way, with each byte
                                        // stored as its decimal text: bytes 65 and 66 give the
                                        // rows "65" and "66", and a repeated byte value is dropped
                                        // as a duplicate.
                                        for (int iii = 0; iii <= ((byte[])colResults[i].GetDirectoryEntry().Properties[propName].Value).GetUpperBound(0); iii++)
                                        {
                                            val = ((byte[])colResults[i].GetDirectoryEntry().Properties[propName].Value)[iii].ToString();
                                            this.ResultTableAddValue(val);
                                        }
                                    }
                                    else
                                    {
                                        ResultTableAddValue(val);
                                    }
                                }
                            }
                        }
                    }
                }

                return this._dtResult.Rows.Count > 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetType().ToString() + ": ");
                Console.WriteLine(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Turns one raw value into a row and adds it; rejected values are caught and reported
        /// here, so one bad value does not stop the search loop.
        /// </summary>
        private void ResultTableAddValue(string val)
        {
            try
            {
                if (_writeMessages) Console.Write(" check: " + val + " => ");
                DataRow drValue = this._dtResult.NewRow();
                // Prefix handling applies only when the key is exactly the default attribute name;
                // any other key stores the value unchanged plus the delimiter.
                if (this._key == defaultKey)
                {
                    if (!val.StartsWith(prefix_X400))
                    {
                        if (val.StartsWith(prefix_smtp))
                        {
                            drValue[dcEntry] = val.Replace(prefix_smtp, string.Empty) + this._lineDelimiter;
                        }
                        else if (val.StartsWith(prefix_SMTP))
                        {
                            drValue[dcEntry] = val.Replace(prefix_SMTP, string.Empty) + this._lineDelimiter;
                        }
                        else
                        {
                            drValue[dcEntry] = val + this._lineDelimiter;
                        }
                        if (this._writeMessages) Console.WriteLine(drValue[dcEntry].ToString());
                        this._dtResult.Rows.Add(drValue);
                    }
                    else if (this._writeMessages) Console.WriteLine("skipping X400: - value");
                }
                else
                {
                    drValue[dcEntry] = val + this._lineDelimiter;
                    if (this._writeMessages) Console.WriteLine(drValue[dcEntry].ToString());
                    this._dtResult.Rows.Add(drValue);
                }
            }
            catch (System.Data.NoNullAllowedException)
            {
                if (this._writeMessages) Console.WriteLine("skipping null value");
            }
            catch (System.Data.ConstraintException)
            {
                // Duplicates are expected here; for example, the same address stored with SMTP: on
                // one object and smtp: on another reduces to the same text.
                if (this._writeMessages) Console.WriteLine("skipping duplicated value");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetType().ToString() + ": " + ex.Message);
            }
        }
        #endregion
    }
}
