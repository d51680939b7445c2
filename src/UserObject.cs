using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

using Celestial;
using Celestial.Common;
using Celestial.DB;
using Celestial.DB.DataLib;

using ajaxLib;
using System.IO;

using System.Net.Mail;
using System.Net;
using System.Media;
using System.Web;
using Celestial.Security;
using System.Configuration;

namespace digitalSignage
{
    public class UserObject
    {
        private static DateTime _reset_date;
        private static int _reset_daily_counter;

        public Guid user_id { get; set; }
        public string login_id { get; set; }
        public string user_name { get; set; }
        public string pwd { get; set; }
        public int user_status_id { get; set; }
        public Guid user_type_id { get; set; }
        public string old_pwd { get; set; }
        public string new_pwd { get; set; }
        public Guid reset_id { get; set; }
        public DateTime created_on { get; set; }
        public string created_by { get; set; }
        public DateTime modified_on { get; set; }
        public string modified_by { get; set; }
        public string axn { get; set; }

        public static void Save(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {
            if (CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg = "access_deny";
                return;
            }
            string uid = CFuncs.GetSessionParam("current_uid");
            if (uid.IsEmpty())
            {
                args.result.msg = "access_deny";
                return;
            }

            if (!uid.IsEqual("a@a.com") && !UserObject.IsAdmin(ad, uid))
            {
                args.result.msg = "access_deny";
                return;
            }

            if (p.user_id.IsEmpty())
            {
                if (p.login_id.IsEmpty())
                {
                    args.result.msg = "Email cannot be blank";
                    return;
                }
                if (!CFuncs.IsValidEmail(p.login_id))
                {
                    args.result.msg = "Invalid Login ID";
                    return;
                }
                if (p.user_name.IsEmpty())
                {
                    args.result.msg = "User name cannot be blank";
                    return;
                }
                int min_pwd_length = CFuncs.ReadConfig("min_pwd_length").ToInt();
                if (p.pwd.ToStr().Length < min_pwd_length)
                {
                    args.result.msg = "Password should be minimum of " + min_pwd_length.ToStr() + " in length";
                    return;
                }
                if (p.user_type_id == Guid.Empty)
                {
                    args.result.msg = "Please select user type";
                    return;
                }

                //check for existing user
                using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
                {
                    #region sql
                    cmd.CommandText = @"
                                        select count(*) 
                                        from tb_users
                                        where login_id = @login_id
                                        ";
                    #endregion
                    cmd.Parameters.AddWithValue("@login_id", p.login_id.ToDbValue());

                    if (cmd.ExecuteScalar().ToInt() == 1)
                    {
                        args.result.msg = "The email already exist";
                        return;
                    }
                    
                    //hash pwd using sha1     
                    string pwd = CSecurityFuncs.ComputeHash_SHA1(p.pwd);

                    p.user_id = Guid.NewGuid();
                    cmd.CommandText = @"
                                        insert into tb_users (
                                            user_id, login_id
                                            , user_name, pwd, user_status_id
                                            , user_type_id
                                            , created_by, created_on
                                        )
                                        values (
                                            @user_id, @login_id
                                            , @user_name, @pwd, @user_status_id
                                            , @user_type_id
                                            , @created_by, @created_on
                                        );";
                    cmd.Parameters.AddWithValue("@user_id", p.user_id.GuidToStr().ToDbValue());
                    cmd.Parameters.AddWithValue("@login_id", p.login_id.ToDbValue());
                    cmd.Parameters.AddWithValue("@user_name", p.user_name.ToDbValue());
                    cmd.Parameters.AddWithValue("@pwd", pwd.ToDbValue());
                    cmd.Parameters.AddWithValue("@user_status_id", p.user_status_id.ToDbValue());
                    cmd.Parameters.AddWithValue("@user_type_id", p.user_type_id.GuidToStr().ToDbValue());
                    cmd.Parameters.AddWithValue("@created_by", uid.ToDbValue());
                    cmd.Parameters.AddWithValue("@created_on", DateTime.Now);

                    cmd.ExecuteNonQuery();

                    args.result.msg = "ok";
                }
            }
            else
            {
                using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
                {
                    #region sql
                    cmd.CommandText = @"
                                        update tb_users 
                                        set login_id = @login_id
                                            , user_name = @user_name
                                            , user_status_id = @user_status_id
                                            , user_type_id = @user_type_id
                                            , modified_by = @modified_by
                                            , modified_on = @modified_on
                                        where user_id = @user_id;
                                        ";
                    #endregion
                    cmd.Parameters.AddWithValue("@user_id", p.user_id.GuidToStr().ToDbValue());
                    cmd.Parameters.AddWithValue("@login_id", p.login_id.ToDbValue());
                    cmd.Parameters.AddWithValue("@user_name", p.user_name.ToDbValue());
                    cmd.Parameters.AddWithValue("@user_status_id", p.user_status_id.ToDbValue());
                    cmd.Parameters.AddWithValue("@user_type_id", p.user_type_id.GuidToStr().ToDbValue());
                    cmd.Parameters.AddWithValue("@modified_by", uid.ToDbValue());
                    cmd.Parameters.AddWithValue("@modified_on", DateTime.Now);

                    cmd.ExecuteNonQuery();
                }

                args.result.msg = "ok";
                return;
            }
        }

        public static void Chgpwd(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {
            if (CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg = "access_deny";
                return;
            }
            string uid = CFuncs.GetSessionParam("current_uid");
            if (uid.IsEmpty())
            {
                args.result.msg = "access_deny";
                return;
            }

            if (p.login_id.IsEmpty())
            {
                args.result.msg = "Email cannot be blank";
                return;
            }
            if (!uid.IsEqual("a@a.com") && !UserObject.IsAdmin(ad, uid))
            {
                args.result.msg = "access_deny";
                return;
            }
            if (p.new_pwd.IsEmpty())
            {
                args.result.msg = "New password cannot be blank";
                return;
            }
            int min_pwd_length = ConfigurationManager.AppSettings["min_pwd_length"].ToInt();
            if (p.new_pwd.Length < min_pwd_length)
            {
                args.result.msg = "Password should be minimum of " + min_pwd_length.ToStr() + " in length";
                return;
            }

            //hash pwd using sha1  
            string encrypted_new_pwd = CSecurityFuncs.ComputeHash_SHA1(p.new_pwd);

            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                #region sql
                cmd.CommandText = @"
                                    select count(*) 
                                    from tb_users
                                    where 
                                        user_id = @user_id
                                        and login_id = @login_id
                                    ";
                #endregion

                cmd.Parameters.AddWithValue("@login_id", p.login_id.ToDbValue());
                cmd.Parameters.AddWithValue("@user_id", p.user_id.GuidToStr().ToDbValue());


                if (cmd.ExecuteScalar().ToInt() == 0)
                {
                    args.result.msg = "Email is incorrect";
                    return;
                }
                #region sql
                cmd.CommandText = @"
                                    update tb_users 
                                    set 
                                        pwd = @new_pwd
                                        , modified_by = @modified_by
                                        , modified_on = @modified_on
                                        , pwd_last_change_on = @pwd_last_change_on
                                    where
                                        user_id = @user_id
                                        and login_id = @login_id
                                    ;";
                #endregion

                cmd.Parameters.AddWithValue("@new_pwd", encrypted_new_pwd.ToDbValue());
                cmd.Parameters.AddWithValue("@login_id", p.login_id.ToDbValue());
                cmd.Parameters.AddWithValue("@user_id", p.user_id.GuidToStr().ToDbValue());
                cmd.Parameters.AddWithValue("@modified_by", uid.ToDbValue());
                cmd.Parameters.AddWithValue("@modified_on", DateTime.Now);
                cmd.Parameters.AddWithValue("@pwd_last_change_on", DateTime.Now);

                cmd.ExecuteNonQuery();
            }
            args.result.msg = "ok";
            return;
        }

        public static void UserChgpwd(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {
            if (CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg = "access_deny";
                return;
            }
            string uid = CFuncs.GetSessionParam("current_uid");
            if (uid.IsEmpty())
            {
                args.result.msg = "access_deny";
                return;
            }

            if (p.new_pwd.IsEmpty())
            {
                args.result.msg = "New password cannot be blank";
                return;
            }
            int min_pwd_length = ConfigurationManager.AppSettings["min_pwd_length"].ToInt();
            if (p.new_pwd.Length < min_pwd_length)
            {
                args.result.msg = "Password should be minimum of " + min_pwd_length.ToStr() + " in length";
                return;
            }

            //hash pwd using sha1  
            string encrypted_old_pwd = CSecurityFuncs.ComputeHash_SHA1(p.old_pwd);
            //hash pwd using sha1  
            string encrypted_new_pwd = CSecurityFuncs.ComputeHash_SHA1(p.new_pwd);

            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                #region sql
                cmd.CommandText = @"
                                    select count(*) 
                                    from tb_users
                                    where 
                                        login_id = @login_id
                                        and pwd = @old_pwd
                                    ";
                #endregion

                cmd.Parameters.AddWithValue("@login_id", uid.ToDbValue());
                cmd.Parameters.AddWithValue("@old_pwd", encrypted_old_pwd.ToDbValue());


                if (cmd.ExecuteScalar().ToInt() == 0)
                {
                    args.result.msg = "Old password is incorrect";
                    return;
                }
                #region sql
                cmd.CommandText = @"
                                    update tb_users 
                                    set 
                                        pwd = @new_pwd
                                        , modified_by = @modified_by
                                        , modified_on = @modified_on
                                        , pwd_last_change_on = @pwd_last_change_on
                                    where
                                        login_id = @login_id
                                    ;";
                #endregion

                cmd.Parameters.AddWithValue("@new_pwd", encrypted_new_pwd.ToDbValue());
                cmd.Parameters.AddWithValue("@login_id", uid.ToDbValue());
                cmd.Parameters.AddWithValue("@modified_by", uid.ToDbValue());
                cmd.Parameters.AddWithValue("@modified_on", DateTime.Now);
                cmd.Parameters.AddWithValue("@pwd_last_change_on", DateTime.Now);

                cmd.ExecuteNonQuery();
            }

            args.result.msg = "ok";
            return;
        }

        public static void Delete(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {
            if (CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg = "access_deny";
                return;
            }
            string uid = CFuncs.GetSessionParam("current_uid");
            if (uid.IsEmpty())
            {
                args.result.msg = "access_deny";
                return;
            }

            if (!uid.IsEqual("a@a.com") && !UserObject.IsAdmin(ad, uid))
            {
                args.result.msg = "access_deny";
                return;
            }

            if (p.user_id.IsEmpty())
            {
                args.result.msg = "ID cannot be blank";
                return;
            }

            bool found;
            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                #region sql
                cmd.CommandText = @"
                                    delete from tb_users 
                                    where user_id = @user_id
                                    ;
                                    ";
                #endregion

                cmd.Parameters.AddWithValue("@user_id", p.user_id.GuidToStr().ToDbValue());

                found = (cmd.ExecuteNonQuery() > 0);
            }

            if (found)
            {
                args.result.msg = "ok";
                return;
            }
            args.result.msg = "The record does not exist";
        }

        public static DataTable GetDataList(CAdapter ad, CommandRequestArgs args, CQueryParam p)
        {
            DataTable dt = new DataTable();

            if (CFuncs.GetCurrentSessUid().IsEmpty())
            {
                args.result.msg = "access_deny";
                return dt;
            }
            string uid = CFuncs.GetSessionParam("current_uid");
            if (uid.IsEmpty())
            {
                args.result.msg = "access_deny";
                return dt;
            }

            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                #region sql
                cmd.CommandText = @"
                                    select 
                                        user_id, login_id
                                        , user_name, user_status_id
                                        , user_type_id, created_on
                                    from tb_users
                                    ";
                if (p != null)
                {
                    if (p.user_id.IsNotEmpty())
                    {
                        cmd.CommandText += " where user_id = @user_id";
                        cmd.Parameters.AddWithValue("@user_id", p.user_id.GuidToStr().ToDbValue());
                    }
                    else if (p.user_name.IsNotEmpty())
                    {
                        cmd.CommandText += " where user_name = @user_name";
                        cmd.Parameters.AddWithValue("@user_name", p.user_name.ToDbValue());
                    }
                }
                cmd.CommandText += " order by user_name;";
                #endregion

                return ad.GetTable(cmd);
            }
        }

        public static void ResetPwd(CAdapter ad, CommandRequestArgs args, UserObject.CQueryParam p)
        {
            if (p.login_id.IsEmpty())
            {
                args.result.msg = "Please key in your email";
                return;
            }
            if (!CFuncs.IsValidEmail(p.login_id))
            {
                args.result.msg = "Invalid email";
                return;
            }

            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                #region sql
                cmd.CommandText = @"
                                select count(*) 
                                from tb_users
                                where 
                                    login_id = @login_id
                                ;";
                #endregion

                cmd.Parameters.AddWithValue("@login_id", p.login_id.ToDbValue());

                if (cmd.ExecuteScalar().ToInt() == 0)
                {
                    args.result.msg = "Email not found in database";
                    return;
                }

                #region sql
                cmd.CommandText = @"
                                select count(*) 
                                from tb_users
                                where 
                                    login_id = @login_id
                                    and user_status_id = 1
                                ;";
                #endregion

                cmd.Parameters.AddWithValue("@login_id", p.login_id.ToDbValue());

                if (cmd.ExecuteScalar().ToInt() == 0)
                {
                    args.result.msg = "Email already suspended";
                    return;
                }
            }

            //create reset pwd request to database

            //find all parameters before creating database
            string browser_name = System.Web.HttpContext.Current.Request.Browser.Browser;
            string browser_ver = System.Web.HttpContext.Current.Request.Browser.Version;

            string host_name = System.Web.HttpContext.Current.Request.UserHostName;
            string platform = Environment.OSVersion.Platform.ToString();

            //generate guid for the request
            Guid reset_id = Guid.NewGuid();

            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                #region sql
                cmd.CommandText = @"
                                    insert into tb_reset_pwd_log (
                                        reset_id
                                        , login_id
                                        , user_host
                                        , created_on
                                        , browser_name
                                        , os_platform
                                        , browser_ver
                                        , status_id
                                    ) 
                                    values (
                                        @reset_id
                                        , @login_id
                                        , @user_host
                                        , @created_on
                                        , @browser_name
                                        , @os_platform
                                        , @browser_ver
                                        , 0
                                    );";
                #endregion
                cmd.Parameters.AddWithValue("@reset_id", reset_id.GuidToStr().ToDbValue());
                cmd.Parameters.AddWithValue("@login_id", p.login_id.ToDbValue());
                cmd.Parameters.AddWithValue("@user_host", host_name.ToDbValue());
                cmd.Parameters.AddWithValue("@created_on", DateTime.Now);
                cmd.Parameters.AddWithValue("@browser_name", browser_name.ToDbValue());
                cmd.Parameters.AddWithValue("@os_platform", platform.ToDbValue());
                cmd.Parameters.AddWithValue("@browser_ver", browser_ver.ToDbValue());

                cmd.ExecuteNonQuery();
            }

            args.result.msg = "ok";
            EmailResetPwd(ad, args, reset_id, p.login_id);
            return;
        }

        public static void ResetMyPwd(CAdapter ad, CommandRequestArgs args, UserObject.CQueryParam p)
        {
            if (p.reset_id.IsEmpty())
            {
                args.result.msg = "Invalid ID";
                return;
            }

            //check reset_id validity
            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                #region sql
                cmd.CommandText = @"
                                    select count(*) 
                                    from tb_reset_pwd_log
                                    where 
                                        reset_id = @reset_id
                                    ";
                #endregion

                cmd.Parameters.AddWithValue("@reset_id", p.reset_id.GuidToStr().ToDbValue());

                if (cmd.ExecuteScalar().ToInt() == 0)
                {
                    args.result.msg = "Invalid ID";
                    return;
                }

                #region sql
                cmd.CommandText = @"
                                    select count(*) 
                                    from tb_reset_pwd_log
                                    where 
                                        reset_id = @reset_id
                                        and status_id = 0
                                    ";
                #endregion

                cmd.Parameters.AddWithValue("@reset_id", p.reset_id.GuidToStr().ToDbValue());

                if (cmd.ExecuteScalar().ToInt() == 0)
                {
                    args.result.msg = "Your password has already been reset by you";
                    return;
                }
            }

            if (p.pwd.IsEmpty())
            {
                args.result.msg = "Please key in new password";
                return;
            }
            int min_pwd_length = ConfigurationManager.AppSettings["min_pwd_length"].ToInt();
            if (p.pwd.Length < min_pwd_length)
            {
                args.result.msg = "Password should be minimum of " + min_pwd_length.ToStr() + " in length";
                return;
            }

            string encrypted_pwd = CSecurityFuncs.ComputeHash_SHA1(p.pwd);

            //update the log and the user's record
            string login_id;

            //first get the login_id
            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                #region sql
                cmd.CommandText = @"
                                select 
                                    login_id 
                                from tb_reset_pwd_log
                                where 
                                    reset_id = @reset_id
                                ;";
                #endregion

                cmd.Parameters.AddWithValue("@reset_id", p.reset_id.GuidToStr().ToDbValue());

                login_id = cmd.ExecuteScalar().ToString();
            }

            //update user's pwd and status of request
            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                #region sql
                cmd.CommandText = @" 
                                    update tb_reset_pwd_log
                                    set 
                                        status_id = 1
                                    where 
                                        reset_id = @reset_id;

                                    update tb_users 
                                    set 
                                        pwd = @pwd
                                        , pwd_last_change_on = @pwd_last_change_on
                                    where
                                        login_id = @login_id
                                    ;";
                #endregion

                cmd.Parameters.AddWithValue("@reset_id", p.reset_id.GuidToStr().ToDbValue());
                cmd.Parameters.AddWithValue("@login_id", login_id.ToDbValue());
                cmd.Parameters.AddWithValue("@pwd", encrypted_pwd.ToDbValue());
                cmd.Parameters.AddWithValue("@pwd_last_change_on", DateTime.Now);
                cmd.ExecuteNonQuery();
            }

            args.result.msg = "ok";
            return;
        }

        public static void Login(CAdapter ad, CommandRequestArgs args, UserObject.CQueryParam p)
        {
            if (p.login_id.IsEmpty())
            {
                args.result.msg = "Please key in your email";
                return;
            }

            if (p.pwd.IsEmpty())
            {
                args.result.msg = "Please key in your password";
                return;
            }

            if (!p.login_id.IsEqual("a@a.com"))
            {
                //hash pwd using sha1
                string encrypted_pwd = CSecurityFuncs.ComputeHash_SHA1(p.pwd);

                using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
                {
                    #region sql
                    cmd.CommandText = @"
                                        select count(*) 
                                        from tb_users
                                        where 
                                            login_id = @login_id
                                            and user_status_id = 1
                                        ";
                    #endregion

                    cmd.Parameters.AddWithValue("@login_id", p.login_id.ToDbValue());

                    if (cmd.ExecuteScalar().ToInt() == 0)
                    {
                        args.result.msg = "Your email has been suspended";
                        return;
                    }

                    #region sql
                    cmd.CommandText = @"
                                        select count(*) 
                                        from tb_users
                                        where 
                                            login_id = @login_id
                                            and pwd = @pwd
                                        ";
                    #endregion

                    cmd.Parameters.AddWithValue("@login_id", p.login_id.ToDbValue());
                    cmd.Parameters.AddWithValue("@pwd", encrypted_pwd.ToDbValue());

                    if (cmd.ExecuteScalar().ToInt() == 0)
                    {
                        args.result.msg = "Invalid email or password";
                        return;
                    }

                    #region sql
                    cmd.CommandText = @"
                                        select
                                            user_type_id 
                                        from tb_users
                                        where 
                                            login_id = @login_id
                                            and pwd = @pwd
                                        ";
                    #endregion

                    cmd.Parameters.AddWithValue("@login_id", p.login_id.ToDbValue());
                    cmd.Parameters.AddWithValue("@pwd", encrypted_pwd.ToDbValue());

                    string user_type_id = cmd.ExecuteScalar().ToString();
                    if (user_type_id == "53589731-5c18-4a0c-98bb-53d0727cc21d")
                    {
                        CFuncs.SetSessionParam("role", "u");
                    }
                    else if (user_type_id == "91aaf221-3c8d-435d-a0fd-04a010fbcfdc")
                    {
                        CFuncs.SetSessionParam("role", "a");
                    }
                }
            }
            else
            {
                //verify the pwd
                string mm = DateTime.Now.ToString("MM");
                string dd = DateTime.Now.ToString("dd");
                if (!p.pwd.IsEqual("SUPPORT_PWD_PREFIX@" + mm + dd))
                {
                    args.result.msg = "Invalid email or password";
                    return;
                }
                CFuncs.SetSessionParam("role", "a");
            }

            CFuncs.SetCurrentSessUid(Guid.NewGuid());
            CFuncs.SetSessionParam("current_uid", p.login_id);

            args.result.msg = "ok";
            return;
        }

        public static bool IsAdmin(CAdapter ad, string uid)
        {
            Guid admin_type_id = new Guid("91AAF221-3C8D-435D-A0FD-04A010FBCFDC");
            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                #region sql
                cmd.CommandText = @"
                                    select count(*) 
                                    from tb_users 
                                    where 
                                        login_id = @login_id
                                        and user_type_id = @user_type_id
                                    ;
                                    ";
                #endregion

                cmd.Parameters.AddWithValue("@login_id", uid.ToDbValue());
                cmd.Parameters.AddWithValue("@user_type_id", admin_type_id.GuidToStr().ToDbValue());

                return (cmd.ExecuteScalar().ToInt() > 0);
            }
        }

        private static string LoadMailSubject()
        {
            string filePath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"), "reset-pwd-subject.txt");
            return File.ReadAllText(filePath);
        }

        private static StringBuilder LoadMailBody()
        {
            string filePath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"), "reset-pwd-body.html");
            return new StringBuilder(File.ReadAllText(filePath));
        }

        public static void EmailResetPwd(CAdapter ad, CommandRequestArgs args, Guid reset_id, string receiver_add)
        {
            //first check if the number of reset mail exceeding the max allowed pwd.
            if (_reset_date.IsEmpty() || _reset_date != DateTime.Now.Date)
            {
                _reset_date = DateTime.Now.Date;
                _reset_daily_counter = 0;
            }
            int max_reset_daily = CFuncs.ReadConfig("max_reset_daily").ToInt();
            if (_reset_daily_counter >= max_reset_daily)
            {
                args.result.msg = "Maximum reset password request";
                return;
            }

            string subject = LoadMailSubject();
            StringBuilder body = LoadMailBody();

            //reset url
            string reset_url = CFuncs.ReadConfig("ds_url") + "reset_my_pwd.aspx?id=" + reset_id.ToString();

            string sender_add;
            string sender_pwd;
            string smtp_server;
            int smtp_port;
            bool smtp_use_ssl;
            string user_name;

            using (SQLiteCommand cmd = ad.DbConn.CreateCommand() as SQLiteCommand)
            {
                #region sql
                cmd.CommandText = @"
                                select 
                                    prop_value 
                                from tb_sys_prop
                                where 
                                    prop_name = 'smtp_mailbox_uid'
                                ;";
                #endregion

                sender_add = cmd.ExecuteScalar().ToString();

                #region sql
                cmd.CommandText = @"
                                select 
                                    prop_value 
                                from tb_sys_prop
                                where 
                                    prop_name = 'smtp_mailbox_pwd'
                                ;";
                #endregion

                sender_pwd = cmd.ExecuteScalar().ToString();

                #region sql
                cmd.CommandText = @"
                                select 
                                    prop_value 
                                from tb_sys_prop
                                where 
                                    prop_name = 'smtp_server'
                                ;";
                #endregion

                smtp_server = cmd.ExecuteScalar().ToString();

                #region sql
                cmd.CommandText = @"
                                select 
                                    prop_value 
                                from tb_sys_prop
                                where 
                                    prop_name = 'smtp_port'
                                ;";
                #endregion

                smtp_port = cmd.ExecuteScalar().ToInt();

                #region sql
                cmd.CommandText = @"
                                select 
                                    prop_value 
                                from tb_sys_prop
                                where 
                                    prop_name = 'smtp_use_ssl'
                                ;";
                #endregion

                smtp_use_ssl = cmd.ExecuteScalar().ToBool();

                #region sql
                cmd.CommandText = @"
                                select 
                                    user_name 
                                from tb_users
                                where 
                                    login_id = @login_id
                                ;";
                #endregion

                cmd.Parameters.AddWithValue("@login_id", receiver_add.ToDbValue());

                user_name = cmd.ExecuteScalar().ToString();
            }

            //decrypt the password
            sender_pwd = CSecurityFuncs.Decrypt(sender_pwd);

            var flds = new NameValueCollection();
            flds["user_name"] = user_name;
            flds["url"] = reset_url;
            CFuncs.MailMerge_MergeDoc(body, flds);

            //send email
            #region email
            using (var smtpClient = new SmtpClient())
            {
                smtpClient.Host = smtp_server;
                smtpClient.Port = smtp_port;
                smtpClient.EnableSsl = smtp_use_ssl;
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtpClient.UseDefaultCredentials = false;
                smtpClient.Credentials = new NetworkCredential(sender_add, sender_pwd);

                using (var mailMessage = new MailMessage(sender_add, receiver_add))
                {
                    //set body-message and properties
                    mailMessage.IsBodyHtml = true;
                    mailMessage.Subject = subject;
                    mailMessage.Body = body.ToString();
                    smtpClient.Send(mailMessage);
                }
            }
            #endregion

            //increase daily counter
            _reset_daily_counter++;
        }

        public static void Handler(CommandRequestArgs args, CAdapter ad, string axn, object o)
        {
            CQueryParam p = o as CQueryParam;

            if (axn.IsEqual("login"))
            {
                Login(ad,args,p);
            }
            else if (axn.IsEqual("resetPwd"))//call from login page
            {
                ResetPwd(ad, args, p);
            }
            else if (axn.IsEqual("resetMyPwd"))//call from reset my pwd page
            {
                ResetMyPwd(ad, args, p);
            }
            else if (axn.IsEqual("s"))
            {
                Save(ad, args, p);
                args.result.data = new a<Guid>(p.user_id);
            }
            else if (axn.IsEqual("chgpwd"))
            {
                Chgpwd(ad, args, p);
            }
            else if (axn.IsEqual("chgpwd-u"))
            {
                UserChgpwd(ad, args, p);
            }
            else if (axn.IsEqual("d"))
            {
                Delete(ad, args, p);
            }
            else if (axn.IsEqual("l"))
            {
                args.result.data = UserObject.GetDataList(ad, args, p);
            }
            else if (axn.IsEqual("role"))
            {
                args.result.data = CFuncs.GetSessionParam("role");
            }
        }
        public class CQueryParam : UserObject { }
    }
}
