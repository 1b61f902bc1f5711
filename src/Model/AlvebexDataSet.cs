/*
 * Defines an ADO.NET DataSet of nine tables whose columns are not written out by hand but built at
 * construction by reflection over each row class's public properties. The generic AlvebexDataTable
 * does that build, marks at most one auto-increment column and at most one primary-key column, and
 * creates rows of its own row class. Each concrete table only passes its name and picks those two
 * columns. The DataSet constructor adds every table, so reading or writing the DataSet covers all
 * nine. Row properties read and write through the row's string indexer, so a property name and its
 * column name have to stay equal.
 */
using System;
using System.Data;
using System.Reflection;

namespace LorveLin.Model
{
    /// <summary>
    /// Typed DataSet of the screensaver, saved as AlveBexDB.xml.
    /// Each row class declares one property per column, named exactly as the column.
    /// </summary>
    public class AlvebexDataSet : DataSet
    {
        /// <summary>
        /// Property initializers run before the constructor body, so each table already exists when
        /// Tables.Add is called. Because they are instance initializers, every AlvebexDataSet gets
        /// its own tables, and a DataTable can belong to only one DataSet.
        /// </summary>
        public ApplicationSettingsDataTable ApplicationSettings { get; } = new ApplicationSettingsDataTable();
        public StoredListDataDataTable StoredListData { get; } = new StoredListDataDataTable();
        public CurrentListDataDataTable CurrentListData { get; } = new CurrentListDataDataTable();
        public ImageDataTable Image { get; } = new ImageDataTable();
        public LiveTickerDataTable LiveTicker { get; } = new LiveTickerDataTable();
        public PositionDataTable Position { get; } = new PositionDataTable();
        public Sponsor_logoDataTable Sponsor_logo { get; } = new Sponsor_logoDataTable();
        public HotspotsDataTable Hotspots { get; } = new HotspotsDataTable();
        public Distributor_LogoDataTable Distributor_Logo { get; } = new Distributor_LogoDataTable();

        public AlvebexDataSet()
        {
            // WriteXml writes this name as the root element of the saved file.
            DataSetName = "AlvebexDataSet";
            // The order of these Add calls is the order of the Tables collection.
            Tables.Add(ApplicationSettings);
            Tables.Add(StoredListData);
            Tables.Add(CurrentListData);
            Tables.Add(Image);
            Tables.Add(LiveTicker);
            Tables.Add(Position);
            Tables.Add(Sponsor_logo);
            Tables.Add(Hotspots);
            Tables.Add(Distributor_Logo);
        }

        /// <summary>
        /// Table whose columns are the properties declared on its row class, and whose rows are of that class.
        /// Value columns default to 0/false; the auto-increment column counts from 1.
        /// </summary>
        public abstract class AlvebexDataTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// tableName is also the element name each row gets in the XML. A null
            /// autoIncrementColumn leaves every column to the caller or to its default. A null
            /// keyColumn leaves the table without a primary key, so Rows.Find throws on it and rows
            /// with equal values are allowed.
            /// </summary>
            protected AlvebexDataTable(string tableName, string autoIncrementColumn = null, string keyColumn = null)
            {
                TableName = tableName;
                // DeclaredOnly keeps the columns to the row class's own properties. Without it,
                // public properties inherited from DataRow, such as Table, RowState and ItemArray,
                // would be added as columns too.
                foreach (var property in typeof(TRow).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // The column's DataType is the property's type, so a setter stores its value
                    // as is and the getter's cast or as string matches what is stored.
                    var column = Columns.Add(property.Name, property.PropertyType);
                    // At most one property can match, and only when a name is passed. For
                    // StoredListData this is ID: the first two new rows get 1 and 2 without the
                    // caller setting them.
                    if (property.Name == autoIncrementColumn)
                    {
                        column.AutoIncrement = true;
                        column.AutoIncrementSeed = 1;
                        column.AutoIncrementStep = 1;
                    }
                    else if (property.PropertyType.IsValueType)
                    {
                        // Activator.CreateInstance on a value type gives its zero value: 0 for
                        // int, 0L for long and false for bool. String columns get no default, so a
                        // new row holds DBNull there, and their getters turn that into null
                        // through as string.
                        column.DefaultValue = Activator.CreateInstance(property.PropertyType);
                    }
                }
                if (keyColumn != null)
                {
                    // With a primary key, Rows.Find looks rows up by that column, and adding a row
                    // whose key is already present throws a ConstraintException. The FindBy
                    // methods below depend on this key.
                    PrimaryKey = new DataColumn[] { Columns[keyColumn] };
                }
            }

            /// <summary>
            /// Counts the rows in Rows, which still include rows marked deleted until their changes
            /// are accepted.
            /// </summary>
            public int Count
            {
                get { return Rows.Count; }
            }

            /// <summary>
            /// The table calls this whenever it makes a row, for example from NewRow. Returning a
            /// TRow lets TypedTableBase enumerate the table as TRow; a plain DataRow would fail
            /// that cast.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                // The row constructors are internal, so NonPublic is needed to reach the one that
                // takes the DataRowBuilder. A row class without such a constructor makes every row
                // creation throw.
                return (TRow)Activator.CreateInstance(typeof(TRow), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { builder }, null);
            }
        }

        public class ApplicationSettingsDataTable : AlvebexDataTable<ApplicationSettingsRow>
        {
            /// <summary>
            /// Version is the key but not auto-increment, so the caller sets it, and the table
            /// holds at most one settings row per version.
            /// </summary>
            public ApplicationSettingsDataTable() : base("ApplicationSettings", null, "Version") { }

            /// <summary>
            /// Returns null when no row has that version, because the cast of a null Find result
            /// stays null.
            /// </summary>
            public ApplicationSettingsRow FindByVersion(int Version)
            {
                return (ApplicationSettingsRow)Rows.Find(Version);
            }
        }

        public class StoredListDataDataTable : AlvebexDataTable<StoredListDataRow>
        {
            /// <summary>
            /// ID numbers itself from 1 but is not a key. This table has no Find, and nothing stops
            /// two rows from sharing an ID that is set by hand.
            /// </summary>
            public StoredListDataDataTable() : base("StoredListData", "ID") { }
        }

        public class CurrentListDataDataTable : AlvebexDataTable<CurrentListDataRow>
        {
            /// <summary>
            /// Its row class declares the same columns as StoredListData's, so the two tables
            /// differ only in name.
            /// </summary>
            public CurrentListDataDataTable() : base("CurrentListData", "ID") { }
        }

        public class ImageDataTable : AlvebexDataTable<ImageRow>
        {
            /// <summary>
            /// WebImageID is the key but not auto-increment. The caller supplies it, and adding a
            /// second row with an ID already present throws, so there is at most one row per web
            /// image ID.
            /// </summary>
            public ImageDataTable() : base("Image", null, "WebImageID") { }

            /// <summary>
            /// Returns null when no image row has that ID. The long parameter matches the long key
            /// column.
            /// </summary>
            public ImageRow FindByWebImageID(long WebImageID)
            {
                return (ImageRow)Rows.Find(WebImageID);
            }
        }

        public class LiveTickerDataTable : AlvebexDataTable<LiveTickerRow>
        {
            /// <summary>
            /// LiveTicker has neither a key nor an auto-increment column. Its ID keeps whatever the
            /// caller sets, 0 when unset, and two rows may share it.
            /// </summary>
            public LiveTickerDataTable() : base("LiveTicker") { }
        }

        public class PositionDataTable : AlvebexDataTable<PositionRow>
        {
            /// <summary>
            /// As with LiveTicker, Position's ID is an ordinary long column that defaults to 0.
            /// </summary>
            public PositionDataTable() : base("Position") { }
        }

        public class Sponsor_logoDataTable : AlvebexDataTable<Sponsor_logoRow>
        {
            /// <summary>
            /// Numbered from 1 like the list tables, and likewise without a key.
            /// </summary>
            public Sponsor_logoDataTable() : base("Sponsor_logo", "ID") { }
        }

        public class HotspotsDataTable : AlvebexDataTable<HotspotsRow>
        {
            /// <summary>
            /// Hotspot IDs come from the auto-increment counter starting at 1, and with no key
            /// there is no lookup by ID.
            /// </summary>
            public HotspotsDataTable() : base("Hotspots", "ID") { }
        }

        public class Distributor_LogoDataTable : AlvebexDataTable<Distributor_LogoRow>
        {
            /// <summary>
            /// Neither key nor auto-increment. Its row class has no ID column at all, so its rows
            /// are reached only by enumerating the table.
            /// </summary>
            public Distributor_LogoDataTable() : base("Distributor_Logo") { }
        }

        /// <summary>
        /// The internal constructor is the one NewRowFromBuilder invokes. The public properties
        /// both define the table's columns and read and write them.
        /// </summary>
        public class ApplicationSettingsRow : DataRow
        {
            internal ApplicationSettingsRow(DataRowBuilder rb) : base(rb) { }

            /// <summary>
            /// Value-type getters unbox the stored object, so a DBNull in the column would throw
            /// InvalidCastException; the 0 default keeps new rows from holding one.
            /// </summary>
            public int Version { get { return (int)this["Version"]; } set { this["Version"] = value; } }
            public int CameraMode { get { return (int)this["CameraMode"]; } set { this["CameraMode"] = value; } }
            public bool Duration { get { return (bool)this["Duration"]; } set { this["Duration"] = value; } }
            public int CameraDurationTime { get { return (int)this["CameraDurationTime"]; } set { this["CameraDurationTime"] = value; } }
            public int TransitionTime { get { return (int)this["TransitionTime"]; } set { this["TransitionTime"] = value; } }
            public int StorageLimit { get { return (int)this["StorageLimit"]; } set { this["StorageLimit"] = value; } }
            /// <summary>
            /// as string turns DBNull, the value of an unset string column, into null instead of
            /// throwing.
            /// </summary>
            public string ActivationCode { get { return this["ActivationCode"] as string; } set { this["ActivationCode"] = value; } }
        }

        /// <summary>
        /// Declares the same column names and types as CurrentListDataRow.
        /// </summary>
        public class StoredListDataRow : DataRow
        {
            internal StoredListDataRow(DataRowBuilder rb) : base(rb) { }

            /// <summary>
            /// ID is this table's auto-increment column, so a row made by NewRow already reads its
            /// counter value, not 0.
            /// </summary>
            public long ID { get { return (long)this["ID"]; } set { this["ID"] = value; } }
            public string name { get { return this["name"] as string; } set { this["name"] = value; } }
            public string settings { get { return this["settings"] as string; } set { this["settings"] = value; } }
            public string distributor_logo { get { return this["distributor_logo"] as string; } set { this["distributor_logo"] = value; } }
            public long Image_id { get { return (long)this["Image_id"]; } set { this["Image_id"] = value; } }
            public string has_bestshot { get { return this["has_bestshot"] as string; } set { this["has_bestshot"] = value; } }
            public string image { get { return this["image"] as string; } set { this["image"] = value; } }
            public long TimeStamp { get { return (long)this["TimeStamp"]; } set { this["TimeStamp"] = value; } }
        }

        public class CurrentListDataRow : DataRow
        {
            internal CurrentListDataRow(DataRowBuilder rb) : base(rb) { }

            public long ID { get { return (long)this["ID"]; } set { this["ID"] = value; } }
            public string name { get { return this["name"] as string; } set { this["name"] = value; } }
            public string settings { get { return this["settings"] as string; } set { this["settings"] = value; } }
            public string distributor_logo { get { return this["distributor_logo"] as string; } set { this["distributor_logo"] = value; } }
            public long Image_id { get { return (long)this["Image_id"]; } set { this["Image_id"] = value; } }
            public string has_bestshot { get { return this["has_bestshot"] as string; } set { this["has_bestshot"] = value; } }
            public string image { get { return this["image"] as string; } set { this["image"] = value; } }
            public long TimeStamp { get { return (long)this["TimeStamp"]; } set { this["TimeStamp"] = value; } }
        }

        /// <summary>
        /// WebImageID here is the Image table's primary key; the other columns are plain values
        /// with 0 defaults or null strings.
        /// </summary>
        public class ImageRow : DataRow
        {
            internal ImageRow(DataRowBuilder rb) : base(rb) { }

            public long TimeStamp { get { return (long)this["TimeStamp"]; } set { this["TimeStamp"] = value; } }
            public long WebImageID { get { return (long)this["WebImageID"]; } set { this["WebImageID"] = value; } }
            public int Initial_auto_pan { get { return (int)this["Initial_auto_pan"]; } set { this["Initial_auto_pan"] = value; } }
            public int Auto_pan_delay { get { return (int)this["Auto_pan_delay"]; } set { this["Auto_pan_delay"] = value; } }
            public int Initial_view_direction { get { return (int)this["Initial_view_direction"]; } set { this["Initial_view_direction"] = value; } }
            public string background_colour { get { return this["background_colour"] as string; } set { this["background_colour"] = value; } }
            public int list { get { return (int)this["list"]; } set { this["list"] = value; } }
        }

        public class LiveTickerRow : DataRow
        {
            internal LiveTickerRow(DataRowBuilder rb) : base(rb) { }

            /// <summary>
            /// Unlike the list tables, this ID has no auto-increment, so a new row reads 0 until
            /// the caller sets it.
            /// </summary>
            public long ID { get { return (long)this["ID"]; } set { this["ID"] = value; } }
            public string live_ticker_height { get { return this["live_ticker_height"] as string; } set { this["live_ticker_height"] = value; } }
            public int live_ticker_speed { get { return (int)this["live_ticker_speed"]; } set { this["live_ticker_speed"] = value; } }
            public bool live_ticker_active { get { return (bool)this["live_ticker_active"]; } set { this["live_ticker_active"] = value; } }
            public bool live_ticker_clock { get { return (bool)this["live_ticker_clock"]; } set { this["live_ticker_clock"] = value; } }
            public string live_ticker { get { return this["live_ticker"] as string; } set { this["live_ticker"] = value; } }
            public string live_ticker_direction { get { return this["live_ticker_direction"] as string; } set { this["live_ticker_direction"] = value; } }
            public long LangID { get { return (long)this["LangID"]; } set { this["LangID"] = value; } }
            public long SettingsTableID { get { return (long)this["SettingsTableID"]; } set { this["SettingsTableID"] = value; } }
            public string text_colour { get { return this["text_colour"] as string; } set { this["text_colour"] = value; } }
            public string InstanceTextColor { get { return this["InstanceTextColor"] as string; } set { this["InstanceTextColor"] = value; } }
            public string overlay_colour { get { return this["overlay_colour"] as string; } set { this["overlay_colour"] = value; } }
            public string overlay_transparency { get { return this["overlay_transparency"] as string; } set { this["overlay_transparency"] = value; } }
            public bool banner_background { get { return (bool)this["banner_background"]; } set { this["banner_background"] = value; } }
            public string background_colour { get { return this["background_colour"] as string; } set { this["background_colour"] = value; } }
            public string banner_height { get { return this["banner_height"] as string; } set { this["banner_height"] = value; } }
            public int list { get { return (int)this["list"]; } set { this["list"] = value; } }
        }

        public class PositionRow : DataRow
        {
            internal PositionRow(DataRowBuilder rb) : base(rb) { }

            public string longitude { get { return this["longitude"] as string; } set { this["longitude"] = value; } }
            public string latitude { get { return this["latitude"] as string; } set { this["latitude"] = value; } }
            public string altitude { get { return this["altitude"] as string; } set { this["altitude"] = value; } }
            public string angle { get { return this["angle"] as string; } set { this["angle"] = value; } }
            public string north { get { return this["north"] as string; } set { this["north"] = value; } }
            public long ID { get { return (long)this["ID"]; } set { this["ID"] = value; } }
            public int list { get { return (int)this["list"]; } set { this["list"] = value; } }
        }

        public class Sponsor_logoRow : DataRow
        {
            internal Sponsor_logoRow(DataRowBuilder rb) : base(rb) { }

            /// <summary>
            /// Auto-increment ID, so a new row already holds its number when it is created.
            /// </summary>
            public long ID { get { return (long)this["ID"]; } set { this["ID"] = value; } }
            public string link { get { return this["link"] as string; } set { this["link"] = value; } }
            public string link_target { get { return this["link_target"] as string; } set { this["link_target"] = value; } }
            public string file { get { return this["file"] as string; } set { this["file"] = value; } }
            public string web_path { get { return this["web_path"] as string; } set { this["web_path"] = value; } }
            public int duration { get { return (int)this["duration"]; } set { this["duration"] = value; } }
            public string name { get { return this["name"] as string; } set { this["name"] = value; } }
            public int width { get { return (int)this["width"]; } set { this["width"] = value; } }
            public int height { get { return (int)this["height"]; } set { this["height"] = value; } }
            public long TimeStamp { get { return (long)this["TimeStamp"]; } set { this["TimeStamp"] = value; } }
            public long WebImageID { get { return (long)this["WebImageID"]; } set { this["WebImageID"] = value; } }
            public string Type { get { return this["Type"] as string; } set { this["Type"] = value; } }
            public long SettingsTableID { get { return (long)this["SettingsTableID"]; } set { this["SettingsTableID"] = value; } }
            public int list { get { return (int)this["list"]; } set { this["list"] = value; } }
        }

        public class HotspotsRow : DataRow
        {
            internal HotspotsRow(DataRowBuilder rb) : base(rb) { }

            /// <summary>
            /// Auto-increment ID, as in Sponsor_logo; left and top are plain int columns defaulting
            /// to 0.
            /// </summary>
            public long ID { get { return (long)this["ID"]; } set { this["ID"] = value; } }
            public bool initial_hotspots { get { return (bool)this["initial_hotspots"]; } set { this["initial_hotspots"] = value; } }
            public string content { get { return this["content"] as string; } set { this["content"] = value; } }
            public int left { get { return (int)this["left"]; } set { this["left"] = value; } }
            public int top { get { return (int)this["top"]; } set { this["top"] = value; } }
            public string link { get { return this["link"] as string; } set { this["link"] = value; } }
            public string title { get { return this["title"] as string; } set { this["title"] = value; } }
            public string title_visible { get { return this["title_visible"] as string; } set { this["title_visible"] = value; } }
            public string title_position { get { return this["title_position"] as string; } set { this["title_position"] = value; } }
            public string direction { get { return this["direction"] as string; } set { this["direction"] = value; } }
            public string position { get { return this["position"] as string; } set { this["position"] = value; } }
            public string video_type { get { return this["video_type"] as string; } set { this["video_type"] = value; } }
            public string video_path { get { return this["video_path"] as string; } set { this["video_path"] = value; } }
            public string video_link { get { return this["video_link"] as string; } set { this["video_link"] = value; } }
            public string video_script { get { return this["video_script"] as string; } set { this["video_script"] = value; } }
            public string icon { get { return this["icon"] as string; } set { this["icon"] = value; } }
            public string icons_colour { get { return this["icons_colour"] as string; } set { this["icons_colour"] = value; } }
            public string text_colour { get { return this["text_colour"] as string; } set { this["text_colour"] = value; } }
            public string InstanceTextColor { get { return this["InstanceTextColor"] as string; } set { this["InstanceTextColor"] = value; } }
            public string BackgroundTexColor { get { return this["BackgroundTexColor"] as string; } set { this["BackgroundTexColor"] = value; } }
            public long SettingsTableID { get { return (long)this["SettingsTableID"]; } set { this["SettingsTableID"] = value; } }
            public long WebImageID { get { return (long)this["WebImageID"]; } set { this["WebImageID"] = value; } }
            public int list { get { return (int)this["list"]; } set { this["list"] = value; } }
        }

        public class Distributor_LogoRow : DataRow
        {
            internal Distributor_LogoRow(DataRowBuilder rb) : base(rb) { }

            /// <summary>
            /// Distributor_Logo has only these four columns, none of them an ID or a key.
            /// </summary>
            public string url { get { return this["url"] as string; } set { this["url"] = value; } }
            public string file_1 { get { return this["file_1"] as string; } set { this["file_1"] = value; } }
            public string file_2 { get { return this["file_2"] as string; } set { this["file_2"] = value; } }
            public int list { get { return (int)this["list"]; } set { this["list"] = value; } }
        }
    }
}
