/*
 * Stores, updates, lists and deletes file entries in the tb_file SQLite table, where each row is
 * keyed by the pair of file name and display id (id1). Handler is the entry point. For save,
 * update and delete it loops over the display ids in id_list, writes each one into the shared
 * parameter object's id1 and runs the operation. It then calls ExportData, which re-queries that
 * display's rows through GetDataList and writes them as file.json under the app's contents folder.
 * Outcomes are reported through args.result.msg, and one parameter object is mutated across calls,
 * so its id1, axn and file_name values carry over between iterations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using System.IO;
using Celestial.Common;
using ajaxLib;

using Celestial.DB.DataLib;

namespace digitalSignage
{
    /// <summary>
    /// The properties double as the request payload, because CQueryParam derives from this class
    /// and is the type the dispatcher is registered with for the file command.
    /// </summary>
    class FileObject
    {
        public Guid file_id { get; set; }
        public string file_name { get; set; }
        /// <summary>
        /// Taken as a byte count on input; Save divides it by 1024 twice to get megabytes before
        /// comparing it with the limit and storing it.
        /// </summary>
        public double file_size { get; set; }
        /// <summary>
        /// Start of the validity window; Save and Update substitute the current time when it is
        /// empty.
        /// </summary>
        public DateTime dt { get; set; }
        /// <summary>
        /// End of the validity window; when it is empty, Save and Update set it to one year after
        /// the current time.
        /// </summary>
        public DateTime end_dt { get; set; }
        public string start_time { get; set; }
        public string end_time { get; set; }
        /// <summary>
        /// Display id the current operation targets; Handler overwrites it with each entry of
        /// id_list in turn, and it also names the export folder.
        /// </summary>
        public string id1 { get; set; }
        /// <summary>
        /// Display ids to act on: Handler iterates them for s, u and d, and GetDataList turns them
        /// into an IN list for plain listings.
        /// </summary>
        public List<string> id_list { get; set; }

        /// <summary>
        /// Selects the GetDataList query: for-export lists one display's rows, and any other value
        /// lists distinct rows across id_list. ExportData sets it and nothing in this class resets
        /// it, so a reused parameter object keeps the export query.
        /// </summary>
        public string axn { get; set; }

        /// <summary>
        /// Inserts a row for the file name and display pair, or overwrites the existing row's
        /// dates, times, size and modifier; both paths end with msg set to ok. A failed guard sets
        /// msg and returns before the database is touched.
        /// </summary>
        public static void Save(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {
            if ( CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg ="access_deny";
                return;
            }

            // Both the session uid and the current_uid session value must be non-empty; cuid is
            // later written to created_by or modified_by.
            string cuid = CFuncs.GetSessionParam("current_uid");
            if ( cuid.IsEmpty())
            {
                args.result.msg ="access_deny";
                return;
            }

            //check if file size bigger than the config setting's max.
            int max_file_size = CFuncs.ReadConfig("max_file_size_mb").ToInt();
            // The divisions are done in double arithmetic: 5,242,880 bytes gives 5.0 MB, which
            // passes a max_file_size_mb of 10, while 15,728,640 bytes gives 15.0 and is rejected.
            double file_size_mb = p.file_size / 1024 / 1024;
            // The comparison is strict, so a file exactly at the configured limit is accepted.
            if (file_size_mb > max_file_size)
            {
                args.result.msg ="File size is bigger than " + max_file_size.ToString() + "MB";
                return;
            }

            if (p.dt.IsEmpty())
            {
                p.dt = DateTime.Now;
            }

            if (p.end_dt.IsEmpty())
            {
                p.end_dt = DateTime.Now.AddYears(1);
            }
            // A display is required because every row is identified by file name plus id1.
            if (p.id1.IsEmpty())
            {
                args.result.msg ="Please select a display";
                return;
            }

            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {                
                // Spaces become underscores before the lookup and before storage, so "my file.png"
                // and "my_file.png" resolve to the same row.
                p.file_name = p.file_name.Replace(" ", "_");

                cmd.CommandText = @"
                                        select count(*) 
                                        from tb_file
                                        where 
                                            file_name = @file_name
                                            and id1 = @id1
                                        ";
                cmd.Parameters.AddWithValue("@file_name", p.file_name.ToDbValue());
                cmd.Parameters.AddWithValue("@id1", p.id1.ToDbValue());
                // A zero count means the pair is new and takes the insert path; any other count
                // falls through to the update below.
                if (cmd.ExecuteScalar().ToInt() == 0)
                {
                    // A fresh Guid is generated only for new rows; the update path leaves an
                    // existing row's file_id as it is.
                    p.file_id = Guid.NewGuid();
                    cmd.CommandText = @"
                                        insert into tb_file (
                                            file_id, file_name, file_size
                                            , dt, end_dt, id1
                                            , start_time, end_time 
                                            , created_by, created_on
                                        )
                                        values (
                                            @file_id, @file_name, @file_size
                                            , @dt, @end_dt, @id1
                                            , @start_time, @end_time 
                                            , @created_by, @created_on
                                        );";
                    cmd.Parameters.AddWithValue("@file_id", p.file_id.GuidToStr().ToDbValue());
                    cmd.Parameters.AddWithValue("@file_name", p.file_name.ToDbValue());
                    // Size is stored as megabytes rounded to two decimals and turned into text;
                    // for example, 1,500,000 bytes gives 1.4305 MB, stored as 1.43.
                    cmd.Parameters.AddWithValue("@file_size", Math.Round(file_size_mb,2).ToString().ToDbValue());
                    cmd.Parameters.AddWithValue("@dt", p.dt.ToDbValue());
                    cmd.Parameters.AddWithValue("@end_dt", p.end_dt.ToDbValue());
                    cmd.Parameters.AddWithValue("@id1", p.id1.ToDbValue());
                    cmd.Parameters.AddWithValue("@start_time", p.start_time.ToDbValue());
                    cmd.Parameters.AddWithValue("@end_time", p.end_time.ToDbValue());
                    cmd.Parameters.AddWithValue("@created_by", cuid.ToDbValue());
                    cmd.Parameters.AddWithValue("@created_on", DateTime.Now);
                    cmd.ExecuteNonQuery();

                    args.result.msg ="ok";
                    return;
                }

                // Update path for an existing pair: it refreshes the schedule fields and the size
                // and records cuid as modifier, while created_by and created_on keep their
                // original values.
                cmd.CommandText = @"
                                update tb_file 
                                set dt = @dt
                                    , end_dt = @end_dt
                                    , start_time = @start_time
                                    , end_time = @end_time                                        
                                    , file_size = @file_size
                                    , modified_by = @modified_by
                                    , modified_on = @modified_on
                                where 
                                    file_name = @file_name
                                    and id1 = @id1
                                ;";
                cmd.Parameters.AddWithValue("@file_name", p.file_name.ToDbValue());
                cmd.Parameters.AddWithValue("@file_size", Math.Round(file_size_mb,2).ToString().ToDbValue());
                cmd.Parameters.AddWithValue("@dt", p.dt.ToDbValue());
                cmd.Parameters.AddWithValue("@end_dt", p.end_dt.ToDbValue());
                cmd.Parameters.AddWithValue("@id1", p.id1.ToDbValue());
                cmd.Parameters.AddWithValue("@start_time", p.start_time.ToDbValue());
                cmd.Parameters.AddWithValue("@end_time", p.end_time.ToDbValue());
                cmd.Parameters.AddWithValue("@modified_by", cuid.ToDbValue());
                cmd.Parameters.AddWithValue("@modified_on", DateTime.Now);
                cmd.ExecuteNonQuery();
                args.result.msg ="ok";
                return;
            }
        }

        /// <summary>
        /// Changes only the schedule fields of an existing row for the file name and display pair.
        /// Unlike Save it never inserts, makes no size check and leaves file_size untouched.
        /// </summary>
        public static void Update(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {
            if ( CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg ="access_deny";
                return;
            }

            string cuid = CFuncs.GetSessionParam("current_uid");
            if ( cuid.IsEmpty())
            {
                args.result.msg = "access_deny";
                return;
            }


            if (p.dt.IsEmpty())
            {
                p.dt = DateTime.Now;
            }

            if (p.end_dt.IsEmpty())
            {
                p.end_dt = DateTime.Now.AddYears(1);
            }
            if (p.id1.IsEmpty())
            {
                args.result.msg = "Please select a display";
                return;
            }

            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                p.file_name = p.file_name.Replace(" ", "_");

                cmd.CommandText = @"
                                        select count(*) 
                                        from tb_file
                                        where 
                                            file_name = @file_name
                                            and id1 = @id1
                                        ";
                cmd.Parameters.AddWithValue("@file_name", p.file_name.ToDbValue());
                cmd.Parameters.AddWithValue("@id1", p.id1.ToDbValue());
                // When the pair does not exist nothing is written, and msg is still set to ok
                // below.
                if (cmd.ExecuteScalar().ToInt() != 0)
                {
                    cmd.CommandText = @"
                                update tb_file 
                                set dt = @dt
                                    , end_dt = @end_dt
                                    , start_time = @start_time
                                    , end_time = @end_time                                        
                                    , modified_by = @modified_by
                                    , modified_on = @modified_on
                                where 
                                    file_name = @file_name
                                    and id1 = @id1
                                ;";
                    cmd.Parameters.AddWithValue("@file_name", p.file_name.ToDbValue());
                    cmd.Parameters.AddWithValue("@dt", p.dt.ToDbValue());
                    cmd.Parameters.AddWithValue("@end_dt", p.end_dt.ToDbValue());
                    cmd.Parameters.AddWithValue("@id1", p.id1.ToDbValue());
                    cmd.Parameters.AddWithValue("@start_time", p.start_time.ToDbValue());
                    cmd.Parameters.AddWithValue("@end_time", p.end_time.ToDbValue());
                    cmd.Parameters.AddWithValue("@modified_by", cuid.ToDbValue());
                    cmd.Parameters.AddWithValue("@modified_on",DateTime.Now);
                    cmd.ExecuteNonQuery();
                }
                args.result.msg ="ok";
            }
        }

        /// <summary>
        /// Returns the rows chosen by p.axn as a DataTable. On a failed session check it returns
        /// the empty table created here and sets msg to access_deny, which ExportData checks.
        /// </summary>
        public static DataTable GetDataList(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {            
            DataTable dt = new DataTable();
            string uid;
            
            if ( CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg ="access_deny";
                return dt;
            }

            uid = CFuncs.GetSessionParam("current_uid");
            if ( uid.IsEmpty())
            {
                args.result.msg ="access_deny";
                return dt;
            }
            
            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                if (p.axn.IsEqual("for-export"))
                {
                    // Export query: one display's full rows including the audit columns, with
                    // names ending in mp4 excluded by the LIKE pattern.
                    cmd.CommandText = @"
                                select 
                                    file_id, file_name, file_size
                                    , dt, end_dt
                                    , start_time, end_time 
                                    , created_on, created_by
                                    , modified_on, modified_by
                                from tb_file
                                where
                                    file_name not like '%mp4'
                                    and id1 = @id1
                                ;";
                    cmd.Parameters.AddWithValue("@now", DateTime.Now);
                    cmd.Parameters.AddWithValue("@id1", p.id1.ToDbValue());
                }
                else
                {
                    // Builds one numbered parameter per display id. For example, three ids give
                    // @id_0, @id_1 and @id_2 and the clause id1 in (@id_0,@id_1,@id_2), so the ids
                    // stay bound values rather than SQL text.
                    List<string> id_params = new List<string>();
                    for (int i = 0; i < p.id_list.Count; i++)
                    {
                        id_params.Add("@id_" + i);
                        cmd.Parameters.AddWithValue("@id_" + i, p.id_list[i]);
                    }
                    string ids = string.Join(",", id_params);
                    // Because id1 and file_id are not selected, distinct collapses entries that
                    // are identical across displays; results are sorted by file name.
                    cmd.CommandText = @"
                                select distinct
                                    file_name, file_size
                                    , dt, end_dt
                                    , start_time, end_time
                                from tb_file
                                where 
                                    id1 in (" + ids +  ") order by file_name;";
                }
                return ad.GetTable(cmd);
            }

        }

        /// <summary>
        /// Writes the current display's export listing to file.json in the contents folder named
        /// after id1 and returns that path, or null when GetDataList denied access. It forces p.axn
        /// to for-export first, so GetDataList uses the single-display query keyed by p.id1.
        /// </summary>
        static string ExportData(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {
            p.axn = "for-export";
            string data = GetDataList(ad, args, p).ToJSONString();
            // On denial no folder or file is created.
            if (args.result.msg.IsEqual("access_deny")) return null;

            string export_folder = CFuncs.GetAppDir() + "contents\\" + p.id1;
            // Creates the display's folder if it is missing, so the write below has a target.
            CFuncs.EnsureFolderExists(export_folder);
            string fp = CFuncs.PathCombine(export_folder, "file.json");
            CFuncs.WriteToFile(fp, data, false);
            return fp;
        }

        /// <summary>
        /// Removes the row for the file name and display pair after checking that it exists. msg is
        /// ok when at least one row was removed and "The record does not exist" otherwise.
        /// </summary>
        public static void Delete(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {
            if ( CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg ="access_deny";
                return;
            }

            if (p.file_name.IsEmpty() ){
                args.result.msg ="File name cannot be blank";
                return;
            }
            if (p.id1.IsEmpty() ){
                args.result.msg ="Display ID cannot be blank";
                return;
            }

            bool is_deleted = false;

            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                // Uses the same space-to-underscore mapping as Save, so a delete sent with the
                // original spaced name finds the stored row.
                p.file_name = p.file_name.Replace(" ", "_");

                cmd.CommandText = @"
                                        select count(*) 
                                        from tb_file
                                        where 
                                            file_name = @file_name
                                            and id1 = @id1
                                        ";
                cmd.Parameters.AddWithValue("@file_name", p.file_name.ToDbValue());
                cmd.Parameters.AddWithValue("@id1", p.id1.ToDbValue());
                if (cmd.ExecuteScalar().ToInt() !=0)
                {
                    cmd.CommandText = @"
                                        delete from tb_file 
                                        where 
                                            file_name = @file_name
                                            and id1 = @id1
                                    ;";
                    cmd.Parameters.AddWithValue("@file_name", p.file_name.ToDbValue());
                    cmd.Parameters.AddWithValue("@id1", p.id1.ToDbValue());
                }

                // When the record exists, this runs the delete, and a positive affected-row count
                // marks success.
                is_deleted = cmd.ExecuteNonQuery() > 0;
            }
            if (is_deleted)
            {
                args.result.msg ="ok";
            }
            else
            {
                args.result.msg ="The record does not exist";
            }
        }

        /// <summary>
        /// Dispatches on axn. s, u and d run Save, Update or Delete once per id in id_list, each
        /// followed by a fresh export of that display's file.json, and l stores GetDataList's table
        /// in args.result.data. Other codes leave args untouched.
        /// </summary>
        public static void Handler(CommandRequestArgs args, CAdapter ad, string axn, object o)
        {
            CQueryParam p = o as CQueryParam;

            if (axn.IsEqual("s"))
            {
                foreach (string id in p.id_list)
                {
                    // The id passes through ToGuid and GuidToStr before use, so id1 takes the
                    // string form those helpers produce; it serves as both the row key and the
                    // export folder name.
                    p.id1 = id.ToGuid().GuidToStr();
                    FileObject.Save(ad, args, p);
                    // Each pass overwrites args.result.msg, so after the loop it holds the last
                    // display's outcome; the path ExportData returns is not used.
                    ExportData(ad, args, p);
                }
            }
            else if (axn.IsEqual("u"))
            {
                foreach (string id in p.id_list)
                {
                    p.id1 = id.ToGuid().GuidToStr();
                    FileObject.Update(ad, args, p);
                    ExportData(ad, args, p);
                }
            }
            else if (axn.IsEqual("d"))
            {
                foreach (string id in p.id_list)
                {
                    p.id1 = id.ToGuid().GuidToStr();
                    FileObject.Delete(ad, args, p);
                    ExportData(ad, args, p);
                }
            }
            else if (axn.IsEqual("l"))
            {
                // p.axn decides the query; left unset, it yields the distinct listing across
                // id_list.
                args.result.data = FileObject.GetDataList(ad, args, p);
            }

        }


        /// <summary>
        /// Empty subclass that serves as the typed request parameter; query.cs registers the file
        /// command with it, and every method here takes it.
        /// </summary>
        public class CQueryParam : FileObject
        {

        }
    }
}
