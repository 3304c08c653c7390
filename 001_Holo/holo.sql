-- The server's schema and the rows it needs to run. Load it into an empty database:
--   mariadb -uholo -pholo holo < 001_Holo/holo.sql

-- Users
CREATE TABLE users (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(50) NOT NULL DEFAULT '',
  ticket_sso VARCHAR(100) NOT NULL DEFAULT '',
  figure VARCHAR(100) NOT NULL DEFAULT '',
  figure_swim VARCHAR(100) NOT NULL DEFAULT '',
  sex CHAR(1) NOT NULL DEFAULT 'M',
  mission VARCHAR(100) NOT NULL DEFAULT '',
  `rank` TINYINT NOT NULL DEFAULT 1,
  credits INT NOT NULL DEFAULT 0,
  tickets INT NOT NULL DEFAULT 0,
  film INT NOT NULL DEFAULT 0,
  roomid INT NOT NULL DEFAULT 0,
  lastvisit VARCHAR(50) NOT NULL DEFAULT '',
  groupid INT NOT NULL DEFAULT 0,
  group_status INT NOT NULL DEFAULT 0,
  in_game INT NOT NULL DEFAULT 0,
  pink_team INT NOT NULL DEFAULT 0,
  red_team INT NOT NULL DEFAULT 0,
  blue_team INT NOT NULL DEFAULT 0,
  green_team INT NOT NULL DEFAULT 0,
  avoid INT NOT NULL DEFAULT 0,
  health INT NOT NULL DEFAULT 100
);
CREATE TABLE users_bans (userid INT NOT NULL, reason VARCHAR(255) NOT NULL DEFAULT '', ban_expire DATETIME NOT NULL);
CREATE TABLE users_club (userid INT NOT NULL PRIMARY KEY, days_left INT NOT NULL DEFAULT 0, months_expired INT NOT NULL DEFAULT 0, months_left INT NOT NULL DEFAULT 0);
CREATE TABLE users_badges (userid INT NOT NULL, badgeid VARCHAR(10) NOT NULL, slotid INT NOT NULL DEFAULT 0);
CREATE TABLE users_tags (userid INT NOT NULL, tag VARCHAR(30) NOT NULL);
CREATE TABLE users_ignores (userid INT NOT NULL, ignoredname VARCHAR(50) NOT NULL);
CREATE TABLE users_favourites (userid INT NOT NULL, roomid INT NOT NULL);
CREATE TABLE groups_details (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50) NOT NULL DEFAULT '', description VARCHAR(255) NOT NULL DEFAULT '', badge VARCHAR(10) NOT NULL DEFAULT '', roomid INT NOT NULL DEFAULT 0);
CREATE TABLE vouchers (voucher VARCHAR(50) NOT NULL PRIMARY KEY, credits INT NOT NULL DEFAULT 0);
CREATE TABLE help_calls (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, userid INT NOT NULL, username VARCHAR(50) NOT NULL DEFAULT '', roomid INT NOT NULL DEFAULT 0, message TEXT NOT NULL, category INT NOT NULL DEFAULT 0, picked_by VARCHAR(50) NOT NULL DEFAULT '', created DATETIME NOT NULL);

-- Ranks and texts: a right is held from its minrank up
CREATE TABLE rank_fuserights (fuseright VARCHAR(50) NOT NULL PRIMARY KEY, minrank TINYINT NOT NULL DEFAULT 1);
CREATE TABLE system_strings (stringid VARCHAR(50) NOT NULL PRIMARY KEY, var TEXT NOT NULL);
CREATE TABLE wordfilter (word VARCHAR(50) NOT NULL PRIMARY KEY);

-- Rooms
CREATE TABLE rooms (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(50) NOT NULL DEFAULT '',
  owner VARCHAR(50) NOT NULL DEFAULT '',
  description VARCHAR(255) NOT NULL DEFAULT '',
  subdescription VARCHAR(255) NOT NULL DEFAULT '',
  model VARCHAR(50) NOT NULL DEFAULT 'a',
  ccts VARCHAR(255) NOT NULL DEFAULT '',
  state INT NOT NULL DEFAULT 0,
  password VARCHAR(50) NOT NULL DEFAULT '',
  superusers INT NOT NULL DEFAULT 0,
  showname INT NOT NULL DEFAULT 1,
  category INT NOT NULL DEFAULT 0,
  level INT NOT NULL DEFAULT 1,
  icon INT NOT NULL DEFAULT 0,
  publicroom INT NOT NULL DEFAULT 0,
  votes INT NOT NULL DEFAULT 0,
  visitors_now INT NOT NULL DEFAULT 0,
  visitors_max INT NOT NULL DEFAULT 25,
  wallpaper INT NOT NULL DEFAULT 0,
  floor INT NOT NULL DEFAULT 0,
  landscape VARCHAR(10) NOT NULL DEFAULT '0'
);
CREATE TABLE room_models (model VARCHAR(50) NOT NULL PRIMARY KEY, heightmap TEXT NOT NULL, door_x INT NOT NULL, door_y INT NOT NULL, door_z INT NOT NULL, publicroom_items TEXT NOT NULL, divingboard INT NOT NULL DEFAULT 0, publicroom INT NOT NULL DEFAULT 0);
CREATE TABLE room_categories (id INT NOT NULL PRIMARY KEY, parent INT NOT NULL DEFAULT 0, type INT NOT NULL DEFAULT 2, name VARCHAR(50) NOT NULL DEFAULT '', access_rank_min INT NOT NULL DEFAULT 1, access_rank_hideforlower INT NOT NULL DEFAULT 1, trading INT NOT NULL DEFAULT 0, userscount INT NOT NULL DEFAULT 0);
CREATE TABLE room_rights (roomid INT NOT NULL, userid INT NOT NULL);
CREATE TABLE room_bans (roomid INT NOT NULL, userid INT NOT NULL, ban_expire DATETIME NOT NULL);
CREATE TABLE room_votes (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, roomid INT NOT NULL, userid INT NOT NULL, vote INT NOT NULL);
CREATE TABLE room_ads (roomid INT NOT NULL PRIMARY KEY, img VARCHAR(255) NOT NULL DEFAULT '', uri VARCHAR(255) NOT NULL DEFAULT '');

-- Furniture: roomid 0 is the owner's hand, -1 inside a present, -2 in the recycler, -3 in a sound machine
CREATE TABLE furniture (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  tid INT NOT NULL,
  ownerid INT NOT NULL DEFAULT 0,
  roomid INT NOT NULL DEFAULT 0,
  x INT NOT NULL DEFAULT 0,
  y INT NOT NULL DEFAULT 0,
  z INT NOT NULL DEFAULT 0,
  h DOUBLE NOT NULL DEFAULT 0,
  wallpos VARCHAR(50) NOT NULL DEFAULT '',
  var VARCHAR(255) NOT NULL DEFAULT '',
  teleportid INT NOT NULL DEFAULT 0,
  songid INT NOT NULL DEFAULT 0
);
CREATE TABLE furniture_presents (id INT NOT NULL, itemid INT NOT NULL);
CREATE TABLE furniture_stickies (id INT NOT NULL PRIMARY KEY, text TEXT);
CREATE TABLE furniture_moodlight (id INT NOT NULL PRIMARY KEY, roomid INT NOT NULL DEFAULT 0, enabled INT NOT NULL DEFAULT 0, current_preset INT NOT NULL DEFAULT 1, preset_1 VARCHAR(20) NOT NULL DEFAULT '1,#000000,255', preset_2 VARCHAR(20) NOT NULL DEFAULT '1,#000000,255', preset_3 VARCHAR(20) NOT NULL DEFAULT '1,#000000,255');

-- Catalogue: item templates (typeid 0 wall; 1 solid, 2 seat, 3 bed, 4 walkable, 5 door) and what the pages sell
CREATE TABLE catalogue_items (
  tid INT NOT NULL PRIMARY KEY,
  name_cct VARCHAR(50) NOT NULL,
  typeid INT NOT NULL DEFAULT 1,
  length INT NOT NULL DEFAULT 1,
  width INT NOT NULL DEFAULT 1,
  top DOUBLE NOT NULL DEFAULT 0,
  colour VARCHAR(100) NOT NULL DEFAULT '0,0,0',
  tradeable INT NOT NULL DEFAULT 1,
  revision INT NOT NULL DEFAULT 1,
  catalogue_id_page INT NOT NULL DEFAULT 0,
  catalogue_name VARCHAR(50) NOT NULL DEFAULT '',
  catalogue_description VARCHAR(255) NOT NULL DEFAULT '',
  catalogue_cost_credits INT NOT NULL DEFAULT 0,
  catalogue_cost_pixels INT NOT NULL DEFAULT 0
);
CREATE TABLE catalogue_pages (indexid INT NOT NULL PRIMARY KEY, minrank TINYINT NOT NULL DEFAULT 1, name VARCHAR(50) NOT NULL DEFAULT '');
CREATE TABLE catalogue_deals (id INT NOT NULL, tid INT NOT NULL, amount INT NOT NULL DEFAULT 1);
CREATE TABLE marketplace (itemid INT NOT NULL, itemtid INT NOT NULL);
CREATE TABLE recycler_rewards (itemcount INT NOT NULL PRIMARY KEY, tid INT NOT NULL, minutes INT NOT NULL DEFAULT 0);

-- Sound machines
CREATE TABLE soundmachine_songs (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, userid INT NOT NULL, machineid INT NOT NULL, title VARCHAR(100) NOT NULL DEFAULT '', length INT NOT NULL DEFAULT 0, data TEXT NOT NULL, burnt INT NOT NULL DEFAULT 0);
CREATE TABLE soundmachine_playlists (machineid INT NOT NULL, songid INT NOT NULL, pos INT NOT NULL);
CREATE TABLE soundmachine_soundsets (machineid INT NOT NULL, slotid INT NOT NULL, setid INT NOT NULL, itemid INT NOT NULL);

-- Messenger
CREATE TABLE messenger_friendships (userid INT NOT NULL, friendid INT NOT NULL);
CREATE TABLE messenger_friendrequests (userid_to INT NOT NULL, userid_from INT NOT NULL, requestid INT NOT NULL);

-- Games
CREATE TABLE games_levels (id INT NOT NULL PRIMARY KEY, name VARCHAR(50) NOT NULL);
CREATE TABLE games_highscores (levelid INT NOT NULL, username VARCHAR(50) NOT NULL, score INT NOT NULL);
CREATE TABLE maps (id INT NOT NULL PRIMARY KEY, name VARCHAR(50) NOT NULL DEFAULT '');
CREATE TABLE gamesettings (id INT NOT NULL PRIMARY KEY, time VARCHAR(20) NOT NULL DEFAULT '');
CREATE TABLE sniperattachments (id INT NOT NULL PRIMARY KEY, fmj INT NOT NULL DEFAULT 1, silencer INT NOT NULL DEFAULT 1, mags INT NOT NULL DEFAULT 1, intervention INT NOT NULL DEFAULT 0);

-- Rows the server needs
INSERT INTO rank_fuserights (fuseright,minrank) VALUES
('fuse_login',1),('fuse_buy_credits',1),('fuse_trade',1),('fuse_room_queue_default',1),
('fuse_enter_locked_rooms',5),('fuse_receive_calls_for_help',5),('fuse_alert',5),('fuse_kick',5),('fuse_room_alert',5),('fuse_room_kick',5),
('fuse_ban',6),('fuse_any_room_controller',6),('fuse_administrator_access',7);
INSERT INTO system_strings (stringid,var) VALUES
('scommand_hotelalert','Message from the hotel management:'),
('trading_disabled','Trading is switched off.'),
('trading_nottradeable','This item can not be traded.');
INSERT INTO room_categories (id,parent,type,name,access_rank_min,access_rank_hideforlower,trading) VALUES
(1,0,1,'Public Rooms',1,1,0),(2,0,2,'Guest Rooms',1,1,0),(3,2,2,'Trading',1,1,1),(4,2,2,'Chill',1,1,0),(5,2,2,'Staff',5,5,0);
INSERT INTO room_models (model,heightmap,door_x,door_y,door_z,publicroom_items,divingboard,publicroom) VALUES
('a','xxxxxxxx\rx0000000\r00000000\rx0000000\rx0000000\rx0000000\rx0000000\rxxxxxxxx\r',0,2,2,'',0,0),
('newbie_lobby','xxxxxxxxxx\rx000000000\r0000000000\rx000000000\rx000011000\rx000011000\rx000000000\rxxxxxxxxxx\r',0,2,2,'0 sofa 4 4 0 2\r',0,1),
('pool_b','xxxxxxxxxxxxxxxxxxxxxxxxxxxx\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000010\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\rx000000000000000000000000000\r',27,2,6,'0 ladder 26 3 1 2\r',1,1);
INSERT INTO rooms (id,name,description,model,publicroom,category,visitors_max) VALUES
(1,'Welcome Lounge','New? Start here.','newbie_lobby',1,1,50),
(2,'The Pool','Dive in.','pool_b',1,1,50);
INSERT INTO catalogue_pages (indexid,minrank,name) VALUES (1,1,'Frontpage'),(2,1,'Specials'),(3,5,'Staff');
INSERT INTO catalogue_items (tid,name_cct,typeid,length,width,top,tradeable,catalogue_id_page,catalogue_name,catalogue_description,catalogue_cost_credits) VALUES
(1,'chair_polyfon',2,1,1,1.0,1,1,'a1','Chair',3),
(2,'table_polyfon_small',1,2,2,0.8,1,1,'a2','Table',4),
(3,'doormat_plain',4,1,1,0.1,1,1,'a3','Mat',1),
(4,'wallpaper',0,1,1,0,1,1,'wallpaper','Wallpaper',2),
(5,'floor',0,1,1,0,1,1,'floor','Floor',2),
(6,'landscape',0,1,1,0,1,1,'landscape','Landscape',2),
(7,'post.it',0,1,1,0,1,1,'a7','Pad of stickies',3),
(8,'present_gen1',1,1,1,1.0,1,0,'','',0),
(9,'prizetrophy_gold',1,1,1,1.0,0,2,'b9','Trophy',6),
(10,'door_teleport',5,1,1,0,1,2,'b10','Teleporter pair',8),
(11,'edice',1,1,1,1.0,1,2,'b11','Dice',4),
(12,'habbowheel',0,1,1,0,1,2,'b12','Wheel of fortune',6),
(13,'val_randomizer',1,1,1,1.0,1,2,'b13','Randomizer',5),
(14,'roomdimmer',0,1,1,0,1,2,'b14','Room dimmer',5),
(15,'cf_5',1,1,1,0.5,1,2,'b15','Gold bar',5),
(16,'sound_machine',1,1,1,1.0,1,2,'b16','Sound machine',8),
(17,'jukebox',1,1,1,1.0,1,2,'b17','Jukebox',10),
(18,'sound_set_1',1,1,1,0.1,1,2,'b18','Sound set 1',2),
(19,'sound_set_2',1,1,1,0.1,1,2,'b19','Sound set 2',2),
(20,'song_disk',1,1,1,0.1,1,0,'','',0),
(21,'deal_polyfon',1,1,1,0,1,1,'deal1','Two chairs and a table',8),
(22,'throne',2,1,1,1.0,1,0,'','',0);
INSERT INTO catalogue_deals (id,tid,amount) VALUES (21,1,2),(21,2,1);
INSERT INTO recycler_rewards (itemcount,tid,minutes) VALUES (5,22,30);
INSERT INTO games_levels (id,name) VALUES (1,'Sky Peak'),(2,'Barebones Classic');
