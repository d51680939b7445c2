/*
 * Reads and writes the outgoing mail server settings, kept as name/value rows in tb_sys_prop whose
 * prop_name starts with smtp. Handler routes s to Save and l to GetDataList. Both require a
 * session uid, a current_uid value, and either a fixed login or a user that IsAdmin accepts. Save
 * encrypts the mailbox password before storing it, and GetDataList rebuilds a MailObject from the
 * rows without reading the password back.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using Celestial.Common;
using ajaxLib;

using Celestial.DB.DataLib;
using System.Net.Mail;
using Celestial.Security;
namespace digitalSignage
{
    /// <summary>
    /// The properties mirror the five stored settings plus audit fields; CQueryParam derives from
    /// this class to carry the request.
    /// </summary>
    class MailObject
    {

        public string smtp_server { get; set; }
        public int smtp_port { get; set; }
        public string smtp_mailbox_uid { get; set; }
        /// <summary>
        /// Arrives as plain text on input; only the CSecurityFuncs.Encrypt result is bound into the
        /// SQL.
        /// </summary>
        public string smtp_mailbox_pwd { get; set; }

        /// <summary>
        /// Stored and read back as an integer flag.
        /// </summary>
        public int smtp_use_ssl { get; set; }

        public DateTime created_on { get; set; }
        public string created_by { get; set; }
        public DateTime modified_on { get; set; }
        public string modified_by { get; set; }


        public string axn { get; set; }

        /// <summary>
        /// Validates the request, then either inserts all five smtp rows or updates them in place
        /// with cuid as creator or modifier, and ends with msg set to ok.
        /// </summary>
        public static void Save(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {
            if ( CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg ="access_deny";
                return;
            }

            string cuid = CFuncs.GetSessionParam("current_uid");
            if ( cuid.IsEmpty())
            {
                args.result.msg ="access_deny";
                return;
            }

            // Access passes when cuid equals the fixed login string or IsAdmin finds cuid as a
            // user of the checked type; anything else is denied before the field checks.
            if (!cuid.IsEqual("a@a.com") && !IsAdmin(ad, cuid))
            {
                args.result.msg ="access_deny";
                return;
            }

            if (p.smtp_server.IsEmpty())
            {
                args.result.msg ="Smtp server cannot be blank";
                return;
            }
            if (p.smtp_port.IsEmpty())
            {
                args.result.msg ="Smtp port cannot be blank";
                return;
            }
            if (p.smtp_mailbox_uid.IsEmpty())
            {
                args.result.msg ="Email cannot be blank";
                return;
            }
            // The format check runs after the blank check, so an empty address reports "Email
            // cannot be blank" rather than "Invalid email".
            if ( !CFuncs.IsValidEmail(p.smtp_mailbox_uid))
            {
                args.result.msg ="Invalid email";
                return;
            }
            if (p.smtp_mailbox_pwd.IsEmpty())
            {
                args.result.msg ="Password cannot be blank";
                return;
            }

            // Encrypted once here and bound in whichever branch runs.
            string smtp_mailbox_pwd = CSecurityFuncs.Encrypt(p.smtp_mailbox_pwd);

            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {                
                cmd.CommandText = @"
                                    select 
                                        count(*) 
                                    from tb_sys_prop
                                    where prop_name like 'smtp%'
                                    ";
                // Any existing smtp-prefixed row sends the request to the update branch; only a
                // table with none of them gets the insert of all five rows.
                if (cmd.ExecuteScalar().ToInt() == 0)
                {
                    // A multi-row VALUES clause inserts the five settings in one statement,
                    // sharing one creator and one timestamp.
                    cmd.CommandText = @"
                                        insert into tb_sys_prop (
                                            prop_name, prop_value, created_by, created_on)
                                        values 
                                            ('smtp_server', @smtp_server, @created_by, @created_on)
                                            , ('smtp_port', @smtp_port, @created_by, @created_on)
                                            , ('smtp_mailbox_uid', @smtp_mailbox_uid, @created_by, @created_on)
                                            , ('smtp_mailbox_pwd', @smtp_mailbox_pwd, @created_by, @created_on)
                                            , ('smtp_use_ssl', @smtp_use_ssl, @created_by, @created_on)
                                       ;";
                    cmd.Parameters.AddWithValue("@smtp_server", p.smtp_server.ToDbValue());
                    cmd.Parameters.AddWithValue("@smtp_port", p.smtp_port.ToDbValue());
                    cmd.Parameters.AddWithValue("@smtp_mailbox_uid", p.smtp_mailbox_uid.ToDbValue());
                    cmd.Parameters.AddWithValue("@smtp_mailbox_pwd", smtp_mailbox_pwd.ToDbValue());
                    cmd.Parameters.AddWithValue("@smtp_use_ssl", p.smtp_use_ssl.ToDbValue());
                    cmd.Parameters.AddWithValue("@created_by", cuid.ToDbValue());
                    cmd.Parameters.AddWithValue("@created_on", DateTime.Now);
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // Five UPDATE statements in one command text, each matching a setting by exact
                    // prop_name and sharing the same modifier and timestamp parameters.
                    cmd.CommandText = @"
                                        update tb_sys_prop
                                        set 
                                            prop_value = @smtp_server
                                            , modified_by = @modified_by
                                            , modified_on = @modified_on 
                                        where prop_name = 'smtp_server';

                                        update tb_sys_prop
                                        set 
                                            prop_value = @smtp_port
                                            , modified_by = @modified_by
                                            , modified_on = @modified_on 
                                        where prop_name = 'smtp_port';

                                        update tb_sys_prop
                                        set 
                                            prop_value = @smtp_mailbox_uid
                                            , modified_by = @modified_by
                                            , modified_on = @modified_on 
                                        where prop_name = 'smtp_mailbox_uid';

                                        update tb_sys_prop
                                        set 
                                            prop_value = @smtp_mailbox_pwd
                                            , modified_by = @modified_by
                                            , modified_on = @modified_on 
                                        where prop_name = 'smtp_mailbox_pwd';

                                        update tb_sys_prop
                                        set 
                                            prop_value = @smtp_use_ssl  
                                            , modified_by = @modified_by
                                            , modified_on = @modified_on 
                                        where prop_name = 'smtp_use_ssl';              
                                       ";
                    cmd.Parameters.AddWithValue("@smtp_server", p.smtp_server.ToDbValue());
                    cmd.Parameters.AddWithValue("@smtp_port", p.smtp_port.ToDbValue());
                    cmd.Parameters.AddWithValue("@smtp_mailbox_uid", p.smtp_mailbox_uid.ToDbValue());
                    cmd.Parameters.AddWithValue("@smtp_mailbox_pwd", smtp_mailbox_pwd.ToDbValue());
                    cmd.Parameters.AddWithValue("@smtp_use_ssl", p.smtp_use_ssl.ToDbValue());
                    cmd.Parameters.AddWithValue("@modified_by", cuid.ToDbValue());
                    cmd.Parameters.AddWithValue("@modified_on", DateTime.Now);
                    cmd.ExecuteNonQuery();
                }
                args.result.msg ="ok";
            }
        }


        /// <summary>
        /// Returns a MailObject filled from the smtp rows. It returns null when access is denied,
        /// with msg set, or when no such rows exist; the password property is never filled.
        /// </summary>
        public static MailObject GetDataList(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {
            DataTable dt = new DataTable();

            if (CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg = "access_deny";
                return null;
            }

            string cuid = CFuncs.GetSessionParam("current_uid");
            if (cuid.IsEmpty())
            {
                args.result.msg = "access_deny";
                return null;
            }
            
            if (!cuid.IsEqual("a@a.com") && !IsAdmin(ad, cuid))
            {
                args.result.msg ="access_deny";
                return null;
            }

            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                cmd.CommandText = @"
                                    select
                                        prop_name, prop_value
                                    from tb_sys_prop
                                    where prop_name like 'smtp%'
                                    ;";
                dt = ad.GetTable(cmd);

                MailObject smtp_settings = null;

                // Each setting is looked up separately with DataTable.Select, so a missing row
                // leaves its property at the default; for example, no smtp_port row gives port 0.
                if (dt.IsNotEmpty())
                {
                    smtp_settings = new MailObject();
                    DataRow[] rows;
                    rows = dt.Select("prop_name='smtp_server'");
                    if (rows.IsNotEmpty())
                    {
                        smtp_settings.smtp_server = rows[0]["prop_value"].ToString();
                    }

                    rows = dt.Select("prop_name='smtp_port'");
                    if (rows.IsNotEmpty())
                    {
                        // prop_value holds every setting in one column, so numeric ones are
                        // converted back with ToInt.
                        smtp_settings.smtp_port = rows[0]["prop_value"].ToInt();
                    }

                    rows = dt.Select("prop_name='smtp_mailbox_uid'");
                    if (rows.IsNotEmpty())
                    {
                        smtp_settings.smtp_mailbox_uid = rows[0]["prop_value"].ToString();
                    }

                    rows = dt.Select("prop_name='smtp_use_ssl'");
                    if (rows.IsNotEmpty())
                    {
                        smtp_settings.smtp_use_ssl = rows[0]["prop_value"].ToInt();
                    }
                }

                return smtp_settings;
            }
        }


        /// <summary>
        /// True when tb_users has at least one row whose login_id equals uid and whose user_type_id
        /// equals the fixed Guid below, bound as the string GuidToStr produces.
        /// </summary>
        public static bool IsAdmin(CAdapter ad, string uid)
        {
            Guid admin = new Guid("91AAF221-3C8D-435D-A0FD-04A010FBCFDC");
            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                cmd.CommandText = @"
                                    select count(*) 
                                    from tb_users 
                                    where 
                                        login_id = @login_id
                                        and user_type_id = @user_type_id
                                    ;
                                    ";
                cmd.Parameters.AddWithValue("@login_id", uid.ToDbValue() );
                cmd.Parameters.AddWithValue("@user_type_id", admin.GuidToStr().ToDbValue() );

                return (cmd.ExecuteScalar().ToInt() > 0);
            }
        }
        /// <summary>
        /// Maps s to Save and l to GetDataList, placing the returned settings object, or null, in
        /// args.result.data; other codes do nothing.
        /// </summary>
        public static void Handler(CommandRequestArgs args, CAdapter ad, string axn, object o)
        {
            CQueryParam p = o as CQueryParam;

            if (axn.IsEqual("s"))
            {
                MailObject.Save(ad, args, p);
            }
            else if (axn.IsEqual("l"))
            {
                args.result.data = MailObject.GetDataList(ad, args, p);
            }

        }


        /// <summary>
        /// Empty subclass used as the typed request parameter for the smtp command.
        /// </summary>
        public class CQueryParam : MailObject
        {

        }
    }
}
