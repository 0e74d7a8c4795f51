CREATE TABLE scheduler_settings (setting_xml text);
CREATE TABLE service_log (time timestamp DEFAULT now(), is_error boolean, message text, source text, detail text);
CREATE TABLE members (member_id serial PRIMARY KEY, member_name text, pos_account_id text);
