/*
 * Keeps display records in the SQLite table tb_display and gives authorised users actions to
 * create, update, delete and search them. Handler checks the session and the user's rights first.
 * It then copies the request's CQueryParam into a new DisplayObject and passes it to Save, Delete
 * or GetDataList according to the action code. Save treats an empty id as a new record and
 * generates the id itself. Delete also removes the rows in tb_event_display, tb_file and tb_event
 * that are tied to the display. GetDataList builds its where clause from whichever fields of the
 * object are filled.
 */
using System.Data;
using System.Data.SQLite;
using ajaxLib;
using Celestial.Common;
using Celestial.DB.DataLib;

namespace digitalSignage
{
    /// <summary>
    /// Each instance is one tb_display row, and it also serves as the filter object for
    /// GetDataList.
    /// </summary>
    public class DisplayObject
    {
        public System.Guid id { get; set; }
        public string name { get; set; }
        public string directory { get; set; }
        public System.DateTime created_on { get; set; }
        public int is_in_use { get; set; }

        /// <summary>
        /// Whether id is empty decides between insert and update. The caller gets the new id back
        /// because o.id is assigned here before the insert runs.
        /// </summary>
        public static void Save(CAdapter ad, DisplayObject o)
        {
            if( o.id.IsEmpty() )
            {
                o.id = System.Guid.NewGuid();

                using( SQLiteCommand c1 = ad.DbConn.CreateCommand() as SQLiteCommand )
                {
                    c1.CommandText = @"insert into tb_display (id, name, directory, created_on, is_in_use) 
                                    values (@id, @name, @directory, @created_on, @is_in_use);";

                    c1.Parameters.AddWithValue( "@id", o.id.GuidToStr().ToDbValue() );
                    c1.Parameters.AddWithValue( "@name", o.name.ToDbValue() );
                    c1.Parameters.AddWithValue( "@directory", o.directory.ToDbValue() );
                    // created_on is set only when the row is inserted, and any created_on value
                    // passed in is ignored.
                    c1.Parameters.AddWithValue( "@created_on", System.DateTime.Now );
                    c1.Parameters.AddWithValue( "@is_in_use", o.is_in_use.ToDbValue() );

                    c1.ExecuteNonQuery();
                }
            }
            else
            {

                using( SQLiteCommand c1 = ad.DbConn.CreateCommand() as SQLiteCommand )
                {
                    // The update leaves created_on unchanged and does not check whether any row
                    // matched the id.
                    c1.CommandText = @"update tb_display set name=@name, directory=@directory, is_in_use=@is_in_use where id=@id;";

                    c1.Parameters.AddWithValue( "@id", o.id.GuidToStr().ToDbValue() );
                    c1.Parameters.AddWithValue( "@name", o.name.ToDbValue() );
                    c1.Parameters.AddWithValue( "@directory", o.directory.ToDbValue() );

                    c1.Parameters.AddWithValue( "@is_in_use", o.is_in_use.ToDbValue() );

                    c1.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Runs in two steps on one command. First it reads the id of the display's event link,
        /// then it deletes everything in a single batch. ExecuteScalar returns only the first row,
        /// so only one linked tb_event row is targeted.
        /// </summary>
        public static bool Delete(CAdapter ad, DisplayObject o)
        {
            using( SQLiteCommand c1 = ad.DbConn.CreateCommand() as SQLiteCommand )
            {
                c1.CommandText = @"
                                        select
                                            id
                                        from tb_event_display
                                        where display_id=@id;
                                    ";

                c1.Parameters.AddWithValue( "@id", o.id.GuidToStr().ToDbValue() );

                System.Guid event_id = c1.ExecuteScalar().ToGuid();

                c1.CommandText = @"
                                        delete from tb_display where id=@id;
                                        delete from tb_event_display where display_id=@id;
                                        delete from tb_file where id1=@id;

                                        delete from tb_event where id=@event_id;
                                    ";

                // These parameters are added again because the same command object is reused for
                // the second statement batch.
                c1.Parameters.AddWithValue( "@id", o.id.GuidToStr().ToDbValue() );
                c1.Parameters.AddWithValue( "@event_id", event_id.GuidToStr().ToDbValue() );

                // Returns true when the batch reports any changed rows, and Handler turns false
                // into "The record does not exist".
                return c1.ExecuteNonQuery() > 0;
            }
        }


        /// <summary>
        /// A login counts as admin when at least one tb_users row pairs it with the fixed user type
        /// id below.
        /// </summary>
        public static bool IsAdmin(CAdapter ad, string sUid)
        {
            System.Guid guAdmin = new System.Guid( "91AAF221-3C8D-435D-A0FD-04A010FBCFDC" ); // administrator
            using( SQLiteCommand c1 = ad.DbConn.CreateCommand() as SQLiteCommand )
            {
                c1.CommandText = @"
                                    select count(*) 
                                    from tb_users 
                                    where 
                                        login_id = @login_id
                                        and user_type_id = @user_type_id
                                    ;
                                    ";

                c1.Parameters.AddWithValue( "@login_id", sUid.ToDbValue() );
                c1.Parameters.AddWithValue( "@user_type_id", guAdmin.GuidToStr().ToDbValue() );
                return c1.ExecuteScalar().ToInt() > 0;
            }

        }


        public static System.Data.DataTable GetDataList(CAdapter ad, DisplayObject o)
        {
            using( SQLiteCommand c1 = ad.DbConn.CreateCommand() as SQLiteCommand )
            {
                c1.CommandText = @"select id, name, directory, created_on, is_in_use
                                from tb_display ";

                bool need_and = false;

                if( o != null )
                {

                    // "where" is added only when at least one of the filters below will also be
                    // added, so the SQL never ends in a bare "where".
                    if( o.id.IsNotEmpty()
                    || o.name.IsNotEmpty()
                    || o.directory.IsNotEmpty()
                    || o.is_in_use.IsNotEmpty() )
                    {
                        c1.CommandText += " where ";
                    }

                    if( o.id.IsNotEmpty() )
                    {
                        c1.CommandText += "id=@id";
                        c1.Parameters.AddWithValue( "@id", o.id.GuidToStr().ToDbValue() );
                        need_and = true;
                    }

                    if( o.name.IsNotEmpty() )
                    {
                        if( need_and )
                        {
                            c1.CommandText += @" and ";
                        }
                        // The name filter is a substring match on either the name or the directory
                        // column.
                        c1.CommandText += "(name like '%' || @name || '%'";
                        c1.CommandText += "or directory like '%' || @name || '%')";
                        c1.Parameters.AddWithValue( "@name", o.name.ToDbValue() );
                        need_and = true;
                    }

                    if( o.directory.IsNotEmpty() )
                    {
                        if( need_and )
                        {
                            c1.CommandText += @" and ";
                        }
                        c1.CommandText += "directory=@directory";
                        c1.Parameters.AddWithValue( "@directory", o.directory.ToDbValue() );
                        need_and = true;
                    }

                    if( o.is_in_use.IsNotEmpty() )
                    {
                        if( need_and )
                        {
                            c1.CommandText += @" and ";
                        }
                        // Any non-empty is_in_use value filters on 1, because the value passed in
                        // is never bound as a parameter.
                        c1.CommandText += "is_in_use=1";
                    }
                }

                c1.CommandText += " order by name;";

                return ad.GetTable( c1 );
            }
        }

        /// <summary>
        /// The checks run in order: a session uid is required, then a "current_uid" session
        /// parameter, then either a fixed login or admin rights per IsAdmin. Each failed check sets
        /// "access_deny" and stops. Action codes that match no branch do nothing.
        /// </summary>
        public static void Handler( CommandRequestArgs args, CAdapter ad, string axn, object o )
        {
            DisplayObject.CQueryParam p = o as DisplayObject.CQueryParam;

            if( CFuncs.GetCurrentSessUid().IsEmpty() )
            {
                args.result.msg = "access_deny";
                return;
            }

            string sUid = CFuncs.GetSessionParam( "current_uid" );
            if( sUid.IsEmpty() )
            {
                args.result.msg = "access_deny";
                return;
            }


            // only allow authorized users
            if( !sUid.IsEqual("a@a.com")
                && !IsAdmin(ad, sUid)
                )
            {
                args.result.msg = "access_deny";
                return;
            }


            DisplayObject obj;

            if( axn.IsEqual("s" ) )
            { // save
                obj = new DisplayObject();
                p.CopyTo( obj );
                DisplayObject.Save( ad, obj );
                // The id is sent back so the client learns the generated id after an insert. After
                // an update it is the id the client sent.
                args.result.data = new { id = obj.id };
                args.result.msg = "ok";
                return;
            }
            else if( axn.IsEqual( "d" ) )
            { // delete
                // A blank id is rejected here before Delete runs, so Delete never runs with an
                // empty id.
                if( p.id.IsEmpty() )
                {
                    args.result.msg = "ID cannot be blank";
                    return;
                }

                obj = new DisplayObject();
                p.CopyTo( obj );
                if( DisplayObject.Delete( ad, obj ) )
                {
                    args.result.msg = "ok";
                    return;
                }
                else
                {
                    args.result.msg = "The record does not exist";
                    return;
                }
            }
            else if( axn.IsEqual("l") )
            { // get list
                obj = new DisplayObject();
                // p is null when no payload was sent or the payload had another type. The object
                // then stays blank and the list is not filtered.
                if( p != null )
                {
                    p.CopyTo( obj );
                }
                args.result.data = DisplayObject.GetDataList( ad, obj );
                args.result.msg = "ok";
                return;
            }
            else if( axn.IsEqual("is_in_use") )
            { // get only whats in use
                obj = new DisplayObject();
                if( p != null )
                {
                    p.CopyTo( obj );
                }

                // Set after the copy so that any is_in_use value from the request is overridden
                // and the in-use filter is always applied.
                obj.is_in_use = 1;

                args.result.data = DisplayObject.GetDataList( ad, obj );
                args.result.msg = "ok";
                return;
            }
        }


        /// <summary>
        /// Adds no members and serves only as the payload type that Handler casts to. CopyTo moves
        /// its fields into a plain DisplayObject.
        /// </summary>
        public class CQueryParam : DisplayObject
        {

        }

    }
}
