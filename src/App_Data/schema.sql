-- Tables and columns that the SQL in the .cs files uses. Ids, and the yyyyMMdd dates of tb_event, are text.
create table tb_users (
    user_id text primary key, login_id text, user_name text, pwd text,
    user_status_id integer, user_type_id text,
    created_by text, created_on datetime, modified_by text, modified_on datetime, pwd_last_change_on datetime
);
create table tb_reset_pwd_log (
    reset_id text primary key, login_id text, user_host text, created_on datetime,
    browser_name text, os_platform text, browser_ver text, status_id integer
);
create table tb_sys_prop (
    prop_name text primary key, prop_value text,
    created_by text, created_on datetime, modified_by text, modified_on datetime
);
create table tb_display (
    id text primary key, name text, directory text, created_on datetime, is_in_use integer
);
create table tb_event (
    id text primary key, display_id text, organizer text, description text, venue text, floor text,
    dt text, end_dt text, start_time text, end_time text, mod_on datetime, mod_by text,
    play_video integer, play_video_after_x_minute integer, ext_video integer,
    video_w integer, video_h integer, video_display_layout text
);
create table tb_event_display (
    id text, display_id text
);
create table tb_file (
    file_id text primary key, file_name text, file_size real, dt datetime, end_dt datetime, id1 text,
    start_time text, end_time text,
    created_by text, created_on datetime, modified_by text, modified_on datetime
);
create table tb_disp_device (
    dev_id text, dev_name text, dev_loc text, last_success_on datetime, created_on datetime
);
