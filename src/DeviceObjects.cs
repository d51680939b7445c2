/*
 * Records display devices in the SQLite table tb_disp_device and lists them for a logged-in
 * session. Handler is the entry point and picks an action from a short code: "s" saves a device
 * and "l" returns the list. Save reuses one command object for every step. It first counts rows
 * that match the device's name and location, then either inserts a new row or only refreshes
 * last_success_on on the existing one. GetDataList returns rows only after two session checks
 * pass.
 */
using System.Data;
using System.Data.SQLite;
using ajaxLib;
using Celestial.Common;
using Celestial.DB.DataLib;

namespace digitalSignage
{
    /// <summary>
    /// Each instance is one tb_disp_device row, and the static methods read and write that table
    /// through a CAdapter's connection.
    /// </summary>
    internal class DeviceObjects
    {
        /// <summary>
        /// Adds no members, so it carries the same fields. Handler casts its payload to this type
        /// with "as", so a payload of any other type arrives as null.
        /// </summary>
        public class CQueryParam : DeviceObjects
        {

        }

        public System.Guid dev_id { get; set; }
        public string dev_name { get; set; }
        public string dev_loc { get; set; }
        public System.DateTime created_on { get; set; }

        /// <summary>
        /// A device is identified by the dev_name and dev_loc pair, not by dev_id. For example, a
        /// second call with the same name and location but a new dev_id only updates
        /// last_success_on, and the stored dev_id stays as it was.
        /// </summary>
        public static void Save(CAdapter ad, CommandRequestArgs args, DeviceObjects.CQueryParam p )
        {
            using( SQLiteCommand c = ad.DbConn.CreateCommand() as SQLiteCommand )
            {
                // check if the device is an existing device

                c.CommandText = @"
                                            select count(*) 
                                            from tb_disp_device
                                            where
                                                dev_name = @dev_name
                                                and dev_loc = @dev_loc
                                            ";

                c.Parameters.AddWithValue( "@dev_name", p.dev_name.ToDbValue() );
                c.Parameters.AddWithValue( "@dev_loc", p.dev_loc.ToDbValue() );

                // A count of zero means no row has this name and location pair, so this call is
                // the device's first contact.
                if( c.ExecuteScalar().ToInt() == 0 )
                { // this is a unknown device

                    c.CommandText = @"
                                        insert into tb_disp_device (
                                            dev_id, dev_name, dev_loc
                                            , last_success_on, created_on
                                
                                        )
                                        values (
                                            @dev_id, @dev_name, @dev_loc
                                            , @last_success_on, @created_on
                                        );";

                    c.Parameters.AddWithValue( "@dev_id", p.dev_id.GuidToStr().ToDbValue() );
                    c.Parameters.AddWithValue( "@dev_name", p.dev_name.ToDbValue() );
                    c.Parameters.AddWithValue( "@dev_loc", p.dev_loc.ToDbValue() );
                    // On first contact both timestamps come from local time, so last_success_on
                    // and created_on start out equal or nearly equal.
                    c.Parameters.AddWithValue( "@last_success_on", System.DateTime.Now );
                    c.Parameters.AddWithValue( "@created_on", System.DateTime.Now );

                    c.ExecuteNonQuery();
                }
                else
                { // the device is known already, so update last seen only

                    c.CommandText = @"
                                        update tb_disp_device 
                                        set last_success_on = @last_success_on
                                        where
                                            dev_name = @dev_name
                                            and dev_loc = @dev_loc
                                        ;";

                    c.Parameters.AddWithValue( "@dev_name", p.dev_name.ToDbValue() );
                    c.Parameters.AddWithValue( "@dev_loc", p.dev_loc.ToDbValue() );
                    c.Parameters.AddWithValue( "@last_success_on", System.DateTime.Now );

                    c.ExecuteNonQuery();
                }

                // This reply is the same whichever branch ran, so the caller cannot tell an insert
                // from an update.
                args.result.msg = "ok";
            }
        }

        /// <summary>
        /// When either session check fails, this returns an empty table and sets msg to
        /// "access_deny", so an empty result does not always mean there are no devices.
        /// </summary>
        public static System.Data.DataTable GetDataList(CAdapter ad, CommandRequestArgs args, DeviceObjects.CQueryParam p )
        {
            System.Data.DataTable t = new DataTable();

            if( CFuncs.GetCurrentSessUid().IsEmpty() )
            {
                args.result.msg = "access_deny";
                return t;
            }


            // the session must also carry a uid
            string uid = CFuncs.GetSessionParam( "current_uid" );
            if( uid.IsEmpty() )
            {
                args.result.msg = "access_deny";
                return t;
            }

            using( SQLiteCommand c = ad.DbConn.CreateCommand() as SQLiteCommand )
            {
                // Every device is listed, sorted by location and then by name.
                c.CommandText = @"
                                        select 
                                            dev_loc, dev_name
                                            , last_success_on
                                        from tb_disp_device
                                        order by dev_loc, dev_name
                                        ;";

                return ad.GetTable( c );
            }

        }


        /// <summary>
        /// Any action code other than "s" or "l" returns without touching args.
        /// </summary>
        public static void Handler( CommandRequestArgs args, CAdapter ad, string axn, object o )
        {
            DeviceObjects.CQueryParam p = o as DeviceObjects.CQueryParam;

            if( axn.IsEqual( "s" ) )
            { // save
                DeviceObjects.Save( ad, args, p );
                args.result.msg = "ok";
                return;
            }
            else if( axn.IsEqual( "l" ) )
            { // get list of devices
                args.result.data = DeviceObjects.GetDataList( ad, args, p );
            }
        }
    }
}
