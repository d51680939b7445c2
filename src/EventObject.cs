/*
 * Stores signage events in a SQLite tb_event table and their display links in tb_event_display,
 * and serves them through Handler, which checks for a session user and then dispatches on an
 * action code to save, delete, list or publish. Saving writes the event row first, so a new id
 * exists before the link rows are rebuilt. Listing reads events through GetDataList's filter
 * builder and attaches each event's display ids from one full read of the link table. Publishing
 * runs ExportData for each display, which writes a data.json of that display's events, a b.txt of
 * key=value video settings and a wGetData.txt list of URLs for every file under that display's
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.IO;

using SQLite = System.Data.SQLite;

using Celestial.Common;
using Celestial.DB.DataLib;

using ajaxLib;


namespace digitalSignage
{
    /// <summary>
    /// Serves both as the row record and as the bag of query parameters; the static methods take a
    /// CAdapter and cast its DbConn commands to SQLiteCommand.
    /// </summary>
    public class EventObject
    {
        /// <summary>
        /// Physical root of the web application, cached by ToUrl on its first call; it stays null
        /// until then, and that null is the test for whether the cache is filled.
        /// </summary>
        private static string _base_url;
        /// <summary>
        /// Application URL cached together with _base_url and put in front of every path that ToUrl
        /// returns.
        /// </summary>
        private static string _app_url;

        //<record>
        public Guid id { get; set; }
        public string description { get; set; }
        public string organizer { get; set; }
        public string floor { get; set; }
        /// <summary>
        /// Start date as text; Save passes it through CFuncs.FmtToSysDate, and ExportData expects
        /// the stored value in yyyyMMdd form.
        /// </summary>
        public string dt { get; set; }
        public string start_time { get; set; }
        public string end_time { get; set; }

        /// <summary>
        /// End date, handled the same way as dt on save and on export.
        /// </summary>
        public string end_dt { get; set; }

        //</record>


        //<record>
        public int play_video { get; set; }

        /// <summary>
        /// Saved and listed as given; only the export query in GetDataList multiplies it by 60, so
        /// a stored 5 reaches data.json and b.txt as 300.
        /// </summary>
        public int play_video_after_x_minute { get; set; }
        public int ext_video { get; set; }
        public int video_w { get; set; }
        public int video_h { get; set; }

        public string video_display_layout { get; set; }

        /// <summary>
        /// Save does not write this value, because it always stamps the row with DateTime.Now; it
        /// is filled only when the list action reads rows back.
        /// </summary>
        public DateTime mod_on { get; set; }
        public string mod_by { get; set; }
       
        //</record>

        //<params>

        public string venue { get; set; }
        /// <summary>
        /// A single display column on tb_event that GetDataList can filter on by equality; it is
        /// separate from the many-to-many links kept in tb_event_display.
        /// </summary>
        public Guid display_id { get; set; }

        /// <summary>
        /// Only checked for being non-empty: any value makes GetDataList keep events whose dt to
        /// end_dt range contains today, and the text itself is never compared.
        /// </summary>
        public string start_dt { get; set; }

        /// <summary>
        /// Display ids as strings; SaveMultipleDisplay rewrites the link rows from it, and the list
        /// action fills it from tb_event_display.
        /// </summary>
        public List<string> display_list { get; set; }

        /// <summary>
        /// Used only as a filter: it limits GetDataList to events linked to this display in
        /// tb_event_display, which is how ExportData uses it.
        /// </summary>
        public Guid has_display_id { get; set; }

        /// <summary>
        /// The value "for-export" makes GetDataList use the export column set; Handler takes its
        /// own action code from a separate parameter.
        /// </summary>
        public string axn { get; set; }

        public string search_display { get; set; }

        //</params>

        public class CQueryParam : EventObject
        {
        }

        /// <summary>
        /// Upserts by id. An empty id means a new event, so a fresh Guid is assigned to o itself
        /// before the insert, which lets the caller read the new id afterwards. Any other id
        /// updates the matching row, and if no row matches, the update changes nothing and raises
        /// no error.
        /// </summary>
        public static void Save(CAdapter ad, EventObject o)
        {
            //Event Upsert Logic
            //Insert
            if (o.id.IsEmpty()) {
                o.id = Guid.NewGuid();
   
                using (SQLite.SQLiteCommand c = ad.DbConn.CreateCommand() as SQLite.SQLiteCommand)
                {
                    c.CommandText = @"
insert into tb_event (id, display_id, organizer, description, venue, floor, dt, end_dt, start_time, end_time, mod_on, mod_by
, play_video 
, play_video_after_x_minute 
, ext_video 
, video_w 
, video_h 
, video_display_layout 
) 
values (@id, @display_id, @organizer, @description, @venue, @floor, @dt, @end_dt, @start_time, @end_time, @mod_on, @mod_by
, @play_video 
, @play_video_after_x_minute 
, @ext_video 
, @video_w 
, @video_h 
, @video_display_layout 
);";
                    c.Parameters.AddWithValue("@id", o.id.GuidToStr().ToDbValue());
                    c.Parameters.AddWithValue("@display_id", o.display_id.GuidToStr().ToDbValue());

                    c.Parameters.AddWithValue("@organizer", o.organizer.ToDbValue());
                    c.Parameters.AddWithValue("@description", o.description.ToDbValue());
                    c.Parameters.AddWithValue("@venue", o.venue.ToDbValue());
                    c.Parameters.AddWithValue("@floor", o.floor.ToDbValue());
                    // Both dates go through CFuncs.FmtToSysDate before they are stored, while
                    // start_time and end_time are stored as given.
                    c.Parameters.AddWithValue("@dt", CFuncs.FmtToSysDate(o.dt).ToDbValue());
                    c.Parameters.AddWithValue("@end_dt", CFuncs.FmtToSysDate(o.end_dt).ToDbValue());
                    c.Parameters.AddWithValue("@start_time", o.start_time.ToDbValue());
                    c.Parameters.AddWithValue("@end_time", o.end_time.ToDbValue());
                    // mod_on always comes from the server clock at save time, not from o.mod_on.
                    c.Parameters.AddWithValue("@mod_on", DateTime.Now);
                    c.Parameters.AddWithValue("@mod_by", o.mod_by.ToDbValue());

                    c.Parameters.AddWithValue("@play_video", o.play_video.ToDbValue());
                    c.Parameters.AddWithValue("@play_video_after_x_minute", o.play_video_after_x_minute.ToDbValue());
                    c.Parameters.AddWithValue("@ext_video", o.ext_video.ToDbValue());
                    c.Parameters.AddWithValue("@video_w", o.video_w.ToDbValue());
                    c.Parameters.AddWithValue("@video_h", o.video_h.ToDbValue());
                    c.Parameters.AddWithValue("@video_display_layout", o.video_display_layout.ToDbValue());

                    c.ExecuteNonQuery();
                }
            }
            //Update
            else {
                using (SQLite.SQLiteCommand c = ad.DbConn.CreateCommand() as SQLite.SQLiteCommand)
                {
                    c.CommandText = @"
update tb_event set display_id=@display_id, organizer=@organizer, description=@description,
venue=@venue, floor=@floor, dt=@dt, end_dt=@end_dt,start_time=@start_time, end_time=@end_time, mod_on=@mod_on, mod_by=@mod_by

, play_video =@play_video
, play_video_after_x_minute = @play_video_after_x_minute
, ext_video = @ext_video
, video_w = @video_w
, video_h = @video_h
, video_display_layout = @video_display_layout

where id=@id;";
                    c.Parameters.AddWithValue("@display_id", o.display_id.GuidToStr().ToDbValue());
                    c.Parameters.AddWithValue("@organizer", o.organizer.ToDbValue());
                    c.Parameters.AddWithValue("@description", o.description.ToDbValue());
                    c.Parameters.AddWithValue("@venue", o.venue.ToDbValue());
                    c.Parameters.AddWithValue("@floor", o.floor.ToDbValue());
                    c.Parameters.AddWithValue("@dt", CFuncs.FmtToSysDate(o.dt).ToDbValue());
                    c.Parameters.AddWithValue("@end_dt", CFuncs.FmtToSysDate(o.end_dt).ToDbValue());
                    c.Parameters.AddWithValue("@start_time", o.start_time.ToDbValue());
                    c.Parameters.AddWithValue("@end_time", o.end_time.ToDbValue());
                    c.Parameters.AddWithValue("@mod_on", DateTime.Now);
                    c.Parameters.AddWithValue("@mod_by", o.mod_by.ToDbValue());

                    c.Parameters.AddWithValue("@play_video", o.play_video.ToDbValue());
                    c.Parameters.AddWithValue("@play_video_after_x_minute", o.play_video_after_x_minute.ToDbValue());
                    c.Parameters.AddWithValue("@ext_video", o.ext_video.ToDbValue());
                    c.Parameters.AddWithValue("@video_w", o.video_w.ToDbValue());
                    c.Parameters.AddWithValue("@video_h", o.video_h.ToDbValue());
                    c.Parameters.AddWithValue("@video_display_layout", o.video_display_layout.ToDbValue());

                    // Bound last, but the parameters are named, so the order of the AddWithValue
                    // calls does not affect which placeholder gets which value.
                    c.Parameters.AddWithValue("@id", o.id.GuidToStr().ToDbValue());
                    c.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Returns true only when at least one tb_event row with this id was removed; Handler turns
        /// that into "ok" or a not-found message.
        /// </summary>
        public static bool Delete(CAdapter ad, EventObject o)
        {
            using (SQLite.SQLiteCommand c = ad.DbConn.CreateCommand() as SQLite.SQLiteCommand) {
                c.CommandText = "delete from tb_event where id=@id;";
                c.Parameters.AddWithValue("@id", o.id.GuidToStr().ToDbValue());
                return c.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Builds one SELECT over tb_event whose column set depends on o.axn and whose WHERE clause
        /// is assembled from whichever filters in o are set, with every value bound as a parameter;
        /// rows always come back ordered by description, then dt.
        /// </summary>
        public static DataTable GetDataList(CAdapter ad, EventObject o)
        {
            using (SQLite.SQLiteCommand c = ad.DbConn.CreateCommand() as SQLite.SQLiteCommand)
            {
                if (o.axn.IsEqual("for-export"))
                {
                    // The export columns leave out mod_on and mod_by and scale
                    // play_video_after_x_minute by 60 under the same column name, so ExportData
                    // and data.json see the scaled value.
                    c.CommandText = @"
select 
    id, display_id, description, dt, end_dt 

, play_video 
, play_video_after_x_minute * 60 as play_video_after_x_minute
, ext_video 
, video_w 
, video_h 
, video_display_layout
                                
from tb_event 
";
                }
                else {
                    // The list columns include mod_on and mod_by, which the list action in Handler
                    // reads from each row.
                    c.CommandText = @"
select 
    id, display_id, description, dt, end_dt

, mod_on, mod_by

, play_video 
, play_video_after_x_minute 
, ext_video 
, video_w 
, video_h 
, video_display_layout
                                
from tb_event 
";                
                }
                
                
                // Set after each condition is appended so that the next one is prefixed with and;
                // for example, id plus venue gives where id=@id and venue=@venue.
                bool need_and = false;
                if (o != null)
                {
                    // The WHERE keyword is added only when at least one filter is set, and the need_and
                    // flag decides whether " and " goes before each later condition. Keep the
                    // filter list in this check in step with the blocks below.
                    if (o.id.IsNotEmpty() || o.start_dt.IsNotEmpty() || o.venue.IsNotEmpty() || o.display_id.IsNotEmpty() || o.has_display_id.IsNotEmpty())
                    {
                        c.CommandText += " where ";
                    }

                    if (o.id.IsNotEmpty())
                    {
                        c.CommandText += " id=@id";
                        c.Parameters.AddWithValue("@id", o.id.GuidToStr().ToDbValue());
                        need_and = true;
                    }

                    if (o.start_dt.IsNotEmpty())
                    {
                        if (need_and)
                        {
                            c.CommandText += " and ";
                        }
                        // Today's date as yyyyMMdd text is compared with the stored dt and end_dt.
                        // Text comparison follows date order for that fixed-width form, and
                        // between makes both ends inclusive.
                        c.CommandText += " @now between dt and end_dt";
                        c.Parameters.AddWithValue("@now", DateTime.Now.ToString("yyyyMMdd"));
                        need_and = true;
                    }

                    if (o.venue.IsNotEmpty())
                    {
                        if (need_and)
                        {
                            c.CommandText += " and ";
                        }
                        c.CommandText += " venue=@venue";
                        c.Parameters.AddWithValue("@venue", o.venue.ToDbValue());
                        need_and = true;
                    }

                    if (o.display_id.IsNotEmpty())
                    {
                        if (need_and)
                        {
                            c.CommandText += " and ";
                        }
                        c.CommandText += " display_id=@display_id";
                        c.Parameters.AddWithValue("@display_id", o.display_id.GuidToStr().ToDbValue());
                        need_and = true;
                    }
                    if (o.has_display_id.IsNotEmpty())
                    {
                        if (need_and)
                        {
                            c.CommandText += " and ";
                        }
                        // Matches events that have a link row for the display, independent of the
                        // tb_event.display_id column checked above.
                        c.CommandText += " id in (select id from tb_event_display where display_id=@has_display_id)";
                        c.Parameters.AddWithValue("@has_display_id", o.has_display_id.GuidToStr().ToDbValue());
                        need_and = true;
                    }
                }

                // Appended after all filters, so it follows the WHERE clause whenever one was
                // added.
                c.CommandText += " order by description, dt";
                return ad.GetTable(c);

            }
        }


        /// <summary>
        /// Reads the link rows for o.id, or every link row when o is null; the list action uses the
        /// null form to fetch all links in a single query.
        /// </summary>
        public static DataTable GetMultipleDisplay(CAdapter ad, EventObject o)
        {
            using (SQLite.SQLiteCommand c = ad.DbConn.CreateCommand() as SQLite.SQLiteCommand)
            {
                c.CommandText = @"select id, display_id from tb_event_display ";
                if (o != null)
                {
                    c.CommandText += "where id=@id;";
                    c.Parameters.AddWithValue("@id", o.id.GuidToStr().ToDbValue());
                }
                return ad.GetTable(c);
            }
        }


        /// <summary>
        /// Replaces an event's display links: every existing row for o.id is deleted, then one row
        /// is inserted for each entry in display_list, so an empty or null list leaves the event
        /// with no links. It needs o.id to be set already, which is why Handler calls it after
        /// Save.
        /// </summary>
        public static void SaveMultipleDisplay(CAdapter ad, EventObject o)
        {
            using (SQLite.SQLiteCommand c = ad.DbConn.CreateCommand() as SQLite.SQLiteCommand)
            {
                c.CommandText = "delete from tb_event_display where id=@id;";
                c.Parameters.AddWithValue("@id", o.id.GuidToStr().ToDbValue());
                c.ExecuteNonQuery();
            }

            // One prepared insert is reused for every entry, and only the parameter values change
            // between executions.
            using (SQLite.SQLiteCommand c = ad.DbConn.CreateCommand() as SQLite.SQLiteCommand)
            {
                c.CommandText = "insert into tb_event_display (id,display_id) values (@id, @display_id);";
                c.Parameters.Add("@id", DbType.String);
                c.Parameters.Add("@display_id", DbType.String);
                c.Prepare();
                if (o.display_list.IsNotEmpty())
                {
                    foreach (string item in o.display_list)
                    {
                        
                        c.Parameters["@id"].Value = o.id.GuidToStr().ToDbValue();
                        // Each entry goes through ToGuid and GuidToStr so that it is stored in the
                        // same text form as the ids written by Save.
                        c.Parameters["@display_id"].Value = item.ToGuid().GuidToStr().ToDbValue();
                        c.ExecuteNonQuery();
                    }
                }

                
            }

        }




        /// <summary>
        /// Dispatches a request on axn: s saves, d deletes, l lists and publish exports every
        /// display, while any other code leaves args.result untouched. o is cast to CQueryParam,
        /// which adds nothing to EventObject and only types the incoming parameters.
        /// </summary>
        public static void Handler(CommandRequestArgs args, CAdapter ad, string axn, object o)
        {
            CQueryParam p = o as CQueryParam;
            

            // Without a session user, every action is refused before any database work.
            if (CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg = "access_deny";
                return;
            }

            if (axn.IsEqual("s"))
            {
                // The request object is copied into a plain EventObject before saving, so the new
                // id that Save assigns lands on x and is returned to the caller.
                EventObject x = new EventObject();
                p.CopyTo(x);
                EventObject.Save(ad, x);
                // Must come after Save, because for a new event the id exists only once Save
                // assigns it.
                EventObject.SaveMultipleDisplay(ad, x);
                args.result.data = new { id = x.id };
                args.result.msg = "ok";
            }
            else if (axn.IsEqual("d"))
            {
                if (p.id.IsEmpty()) {
                    args.result.msg = "ID cannot be blank";
                    return;
                }

                EventObject x = new EventObject();
                p.CopyTo(x);
                bool f = EventObject.Delete(ad, x);
                if (f) args.result.msg = "ok";
                else args.result.msg = "The record does not exist";
            }
            else if (axn.IsEqual("l"))
            {
                EventObject x = new EventObject();
                // p may be null here; x then carries no filters, and GetDataList returns every
                // event.
                if (p!=null) p.CopyTo(x);

                List<EventObject> l = new List<EventObject>();

                DataTable dt = EventObject.GetDataList(ad, x);
                if (dt.IsNotEmpty())
                {
                    EventObject e;
                    // All link rows are read once with a null filter and matched to each event in
                    // memory, rather than with one query per event.
                    DataTable links = EventObject.GetMultipleDisplay(ad, null);
                    foreach (DataRow item in dt.Rows)
                    {
                        e = l.Add();
                        e.id = item["id"].ToGuid();
                        e.description = item["description"].ToStr();
                        e.dt = item["dt"].ToStr();
                        e.end_dt = item["end_dt"].ToStr();
                        e.mod_on = item["mod_on"].ToDate();
                        e.mod_by = item["mod_by"].ToStr();

                        e.play_video = item["play_video"].ToInt();
                        e.play_video_after_x_minute = item["play_video_after_x_minute"].ToInt();
                        e.ext_video = item["ext_video"].ToInt();
                        e.video_w = item["video_w"].ToInt();
                        e.video_h = item["video_h"].ToInt();
                        e.video_display_layout = item["video_display_layout"].ToStr();

                        if (links.IsNotEmpty()) {
                            // DataTable.Select filters the in-memory links by this event's id;
                            // display_list stays null when the event has no links.
                            DataRow[] event_links = links.Select("id={0}".FormatString( e.id.ToSql()));
                            if (event_links.Length > 0)
                            {
                                e.display_list = new List<string>();
                                foreach (var sitem in event_links)
                                {
                                    e.display_list.Add(sitem["display_id"].ToStr());
                                }
                            }
                        }
                    }
                }
                args.result.data = l;
                args.result.msg = "ok";
            }
            else if (axn.IsEqual("publish"))
            {
                // Only the presence of parameters is checked; the export does not use their
                // values.
                if (p==null)
                {
                    args.result.msg = "param cannot be blank";
                    return;
                }

                // Every display returned by DisplayObject.GetDataList is exported, each into its
                // own folder named after its id.
                DataTable dt = DisplayObject.GetDataList(ad,null);
                string fl = string.Empty;
                if (dt.IsNotEmpty()) {

                    foreach (DataRow item in dt.Rows)
                    {
                        Guid display_id = item["id"].ToGuid();
                        string directory = item["directory"].ToStr();
                        string f = ExportData(ad, display_id, directory);
                        // The paths are joined with semicolons; with no displays, the message ends
                        // with an empty list.
                        if (fl.Length > 0) fl += ";";
                        fl += f;
                    }
                }
                
                args.result.data = "The file has been published - " + fl;
                args.result.msg = "ok";
            }
        }

        /// <summary>
        /// Writes three files into contents\&lt;display id&gt; under the application folder:
        /// data.json with all events linked to the display, b.txt with the video settings and date
        /// range, and wGetData.txt through GenFileList. It returns the data.json path.
        /// </summary>
        static string ExportData(CAdapter ad, Guid display_id, string directory) {
            DataTable dt = EventObject.GetDataList(ad, new EventObject() { has_display_id = display_id, axn = "for-export" });
            // The table is serialised whole, so data.json carries every export column of every
            // linked event.
            string s = ajaxLib.HelperFunc.ToJSONString(dt);
            string destDir = CFuncs.GetAppDir() + "contents\\" + display_id;
            CFuncs.EnsureFolderExists(destDir);

            string dt_start = string.Empty;
            string dt_end = string.Empty;
            int play_video = 0;
            int play_video_after_x_minute = 0;
            int ext_video = 0;
            int video_w = 0;
            int video_h = 0;
            string video_display_layout = string.Empty;
            // The settings and dates come only from the first row, in description then dt order;
            // with no rows, the defaults of 0 and empty text are written.
            if (dt != null && dt.Rows.Count > 0)
            {
                play_video = dt.Rows[0]["play_video"].ToInt();
                play_video_after_x_minute = dt.Rows[0]["play_video_after_x_minute"].ToInt();
                ext_video = dt.Rows[0]["ext_video"].ToInt();
                video_w =dt.Rows[0]["video_w"].ToInt();
                video_h = dt.Rows[0]["video_h"].ToInt();
                video_display_layout = dt.Rows[0]["video_display_layout"].ToStr();
                dt_start = dt.Rows[0]["dt"].ToStr();
                dt_end = dt.Rows[0]["end_dt"].ToStr();
            }


            if (!dt_start.IsEmpty()) {
                // ParseExact needs the stored text to be exactly in yyyyMMdd form and throws
                // otherwise; the result is rewritten as yyyy-MM-dd for b.txt.
                dt_start = DateTime.ParseExact(dt_start, "yyyyMMdd", null).ToString("yyyy-MM-dd");
            }
            if (!dt_end.IsEmpty())
            {
                dt_end = DateTime.ParseExact(dt_end, "yyyyMMdd", null).ToString("yyyy-MM-dd");
            }

            string path = CFuncs.PathCombine(destDir, "data.json");
            CFuncs.WriteToFile(path, s, false);


            string settings_path = System.IO.Path.Combine(destDir, "b.txt");
            // Any existing b.txt is deleted first, so the file holds only this run's eight lines.
            if (System.IO.File.Exists(settings_path)) System.IO.File.Delete(settings_path);
            using (StreamWriter stream = new StreamWriter(settings_path))
            {
                stream.WriteLine("ds_play_video=" + play_video.ToStr());
                stream.WriteLine("ds_play_video_after=" + play_video_after_x_minute.ToStr());
                stream.WriteLine("ds_play_video_ext="+ ext_video.ToStr());
                stream.WriteLine("ds_play_video_w=" + video_w.ToStr());
                stream.WriteLine("ds_play_video_h=" + video_h.ToStr());
                stream.WriteLine("ds_play_video_layout=" + video_display_layout.ToStr());
                stream.WriteLine("ds_start_video=" + dt_start.ToStr());
                stream.WriteLine("ds_end_video=" + dt_end.ToStr());
            }

            // Any failure while building the file list is swallowed, so publishing still reports
            // the data.json path.
            try
            {
                GenFileList(destDir);
            }
            catch { }

            return path;

        }


        /// <summary>
        /// Rebuilds wGetData.txt in dir as one URL per file found under dir, followed by a line
        /// with the current time. The StreamWriter creates the file before the walk starts, so the
        /// listing includes wGetData.txt itself along with data.json and b.txt.
        /// </summary>
        public static void GenFileList(string dir)
        {
            string sPath = System.IO.Path.Combine(dir, "wGetData.txt");
            if (System.IO.File.Exists(sPath)) System.IO.File.Delete(sPath);
            using (StreamWriter stream = new StreamWriter(sPath))
            {
                DoGenFileList(stream, dir);
                stream.WriteLine(DateTime.Now);
            }
        }

        /// <summary>
        /// Walks depth-first: subfolders are listed before the files that sit directly in dir, and
        /// each path is turned into a URL by ToUrl.
        /// </summary>
        public static void DoGenFileList(StreamWriter w, string dir)
        {
            foreach (string item in System.IO.Directory.GetDirectories(dir))
            {
                DoGenFileList(w, item);
            }

            foreach (string item in System.IO.Directory.GetFiles(dir))
            {
                w.WriteLine(ToUrl(item));
            }

        }

        

        /// <summary>
        /// Turns a physical path under the web root into a URL by cutting off the root prefix,
        /// switching backslashes to slashes and putting the app URL in front; with a root of
        /// C:\site\ and a file at C:\site\contents\a\b.txt, the relative part is contents/a/b.txt.
        /// The path must start with the root, and the first call needs a current HttpContext to
        /// fill the cache.
        /// </summary>
        public static string ToUrl(string f)
        {
            if (_base_url==null) {
                _base_url = System.Web.Hosting.HostingEnvironment.MapPath("~/");                
                _app_url = CFuncs.Url_GetAppUrl(System.Web.HttpContext.Current);
            }
            return f.Substring(_base_url.Length).Replace('\\', '/').Insert(0, _app_url);
        }


        /// <summary>
        /// Splits a venue string into one entry per room: the characters before the first digit
        /// form the name, and the rest is split on commas and then on ampersands, with each piece
        /// trimmed and prefixed by the trimmed name. For Block A 3, 4 &amp; 5 the result is Block A
        /// 3, Block A 4 and Block A 5; a venue with no digit gives an empty list.
        /// </summary>
        private static List<string> ParseVenue(string venue)
        {
            //check building name
            string name = string.Empty, s = null;
            List<string> l = new List<string>();
            for (int i = 0; i < venue.Length; i++)
            {
                if (Char.IsDigit(venue[i]))
                {
                    s = venue.Substring(i, venue.Length - i);
                    break;
                }
                else
                {
                    name += venue[i].ToString();
                }
            }

            l = new List<string>();
            if (!string.IsNullOrWhiteSpace(s))
            {
                string[] parts = s.Split(',');
                foreach (string part in parts)
                {
                    if (part.Contains("&"))
                    {
                        string[] sub_parts = part.Split('&');
                        foreach (string sub_part in sub_parts)
                        {
                            l.Add(sub_part.Trim());
                        }
                    }
                    else
                    {
                        l.Add(part.Trim());
                    }
                }
            }
            name = name.Trim();
            //post check
            for (int i = 0; i < l.Count; i++)
            {
                l[i] = name + " " + l[i];
            }

            return l;
        }


    }
}
