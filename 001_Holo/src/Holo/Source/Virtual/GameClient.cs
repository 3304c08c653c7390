/*
 * Runs one connected game client: it reads framed text messages from the socket, dispatches each
 * by its numeric header to a handler method, and writes replies back to the same socket. The
 * constructor registers the base handler table, sends a header-0 message at once and starts the
 * receive loop in dataArrival. Each handler reads its arguments from the shared mRequest and
 * usually builds its reply in the shared mResponse before calling SendResponse. Login (SSO) loads
 * mUser, which most later handlers depend on. The messenger handlers are added to the table only
 * after FRIENDLIST_INIT creates the user's messenger. Disconnect tears down the socket, the user
 * and the server slot once.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Holo.Managers;
using Holo.Socketservers;
using Holo.Virtual.Users;
using Holo.Virtual.Rooms;
using Holo.Virtual.Users.Messenger;
using Ion.Storage;

namespace Holo.Source.Virtual
{
    public partial class GameClient
    {
        #region Arguments
        //socket data
        private uint mID;
        private Socket mSocket;
        /// <summary>
        /// One 1024-byte buffer is reused for every read; each callback decodes only the number of
        /// bytes that EndReceive reports.
        /// </summary>
        private byte[] mBuffer;
        //message data
        private FuseBuilder mResponse;
        /// <summary>
        /// Holds the message being dispatched; handlers pop its arguments in the order the client
        /// wrote them, so the pop order in each handler must match the client's layout.
        /// </summary>
        private FuseMessage mRequest;
        //userdata
        private virtualUser mUser;
        /// <summary>
        /// Dispatch table indexed by message header. A null slot means the header is only logged as
        /// "not registered". Its length is MAX_MESSAGE_ID + 1, so the header MAX_MESSAGE_ID itself
        /// is still a valid index.
        /// </summary>
        private messageHandler[] mMessages;
        //properties
        public uint ID { get { return mID; } }
        /// <summary>
        /// The remote end point's text is "host:port", and only the part before the first colon is
        /// kept.
        /// </summary>
        public string IP { get { return this.mSocket.RemoteEndPoint.ToString().Split(':')[0]; } }
        /// <summary>
        /// Set to true by PONG and during SSO; this file never sets it back to false.
        /// </summary>
        internal bool mPingOK;
        /// <summary>
        /// Guard that keeps Disconnect from running its teardown twice; set only after the teardown
        /// succeeds.
        /// </summary>
        public bool mIsDisconnected;
        #endregion

        #region Constructors
        /// <summary>
        /// Handlers are registered before BeginReceive is called, so the very first incoming
        /// message already finds its handler.
        /// </summary>
        public GameClient(uint ID, Socket socket)
        {
            this.mID = ID;
            this.mSocket = socket;

            // handle Data Fragmentation
            this.mBuffer = new byte[1024];
            this.mResponse = new FuseBuilder();

            //register messages
            mMessages = new messageHandler[MAX_MESSAGE_ID + 1];
            // Only the base handlers are registered here; the messenger slots stay null until
            // FRIENDLIST_INIT runs.
            this.registerGlobal();

            //request for sso data
            mResponse.Initalize(0);
            // The header-0 message goes out before any data is read, so the client hears from the
            // server first.
            this.SendResponse();

            //start listening for packets
            this.mSocket.BeginReceive(mBuffer, 0, mBuffer.Length, System.Net.Sockets.SocketFlags.None, new AsyncCallback(dataArrival), null);
        }
        /// <summary>
        /// Receive callback: splits the decoded text into messages, runs each handler synchronously
        /// on this thread, and then starts the next read.
        /// </summary>
        private void dataArrival(IAsyncResult iAr)
        {
            try
            {
                // A result of 0 bytes means the peer closed the connection and leads to the
                // Disconnect in the else branch.
                int bytes = this.mSocket.EndReceive(iAr);
                if (bytes > 0)
                {
                    string data = System.Text.Encoding.Default.GetString(this.mBuffer, 0, bytes);
                    while (data != "")
                    {
                        // Framing: one leading character, two characters that decodeB64 turns into
                        // the payload length, then the payload. For example, if those two
                        // characters decode to 5, the payload is characters 3 to 7 and the next
                        // message starts at index 8.
                        int length = Encoding.decodeB64(data.Substring(1, 2));
                        mRequest = FuseMessage.Parse(data.Substring(3, length));
                        if ((mRequest.Header <= MAX_MESSAGE_ID) && mMessages[mRequest.Header] != null)
                        {
                            //Execute the delegate function and log into console
                            mMessages[mRequest.Header]();
                            // The log line is written only after the handler returns, so an
                            // exception in the handler skips it and goes to the catch below.
                            Out.WriteLine("Message [" + mRequest.GetPacket.Substring(0, 2) + "]");
                        }
                        else
                        {
                            Out.WriteLine("Message [" + mRequest.Header + "] is " + ((mRequest.Header > MAX_MESSAGE_ID) ? "higher than the highest message ID." : "not registered."));
                        }
                        // Drops this message's 3 framing characters plus its payload, so the loop
                        // ends when the text is used up exactly. With the example above, 8
                        // characters are removed.
                        data = data.Substring(length + 3);
                    }
                    // The next read starts only after every message in this chunk has been
                    // handled, so there is never more than one pending read using mBuffer.
                    this.mSocket.BeginReceive(mBuffer, 0, mBuffer.Length, System.Net.Sockets.SocketFlags.None, new AsyncCallback(dataArrival), null);
                }
                else this.Disconnect();
            }
            catch (Exception ex)
            {
                //exception, e.g. client suddenly quit
                Out.WriteError(ex.ToString());
                // This also catches exceptions thrown by handlers, for instance a handler that
                // uses mUser before SSO has loaded it, so such a message ends the session.
                this.Disconnect();
            }
        }
        //shutdown the client propperly
        public void Disconnect()
        {
            // Disconnect can be reached from the receive callback, from a failed Send and from the
            // timed path, so this check keeps the teardown to a single run.
            if (!mIsDisconnected)
            {
                try
                {
                    //a reset connection can't be shut down; it is closed and cleaned up all the same
                    try { this.mSocket.Shutdown(SocketShutdown.Both); }
                    catch (SocketException) { }
                    // Close and Dispose run even when Shutdown failed.
                    this.mSocket.Close();
                    this.mSocket.Dispose();

                    //remove user if allocated
                    if (this.mUser != null) this.mUser.Disponse();

                    //free connection
                    gameSocketServer.freeConnection(this.mID);

                    // Set last: if any step above throws, the flag stays false and a later call
                    // runs the whole teardown again.
                    this.mIsDisconnected = true;
                }
                catch (Exception ex)
                {
                    Out.WriteError(ex.ToString());
                }
            }
        }
        internal void Disconnect(int ms)
        {
            // Returns at once; the delegate runs delDisconnectTimed asynchronously, which sleeps
            // for ms milliseconds and then calls Disconnect.
            timedDisconnector t = new timedDisconnector(this.delDisconnectTimed);
            t.BeginInvoke(ms, null, null);
        }
        private void delDisconnectTimed(int ms) { Thread.Sleep(ms); this.Disconnect(); }
        #endregion

        #region Sending
        public void SendResponse()
        {
            // Every outgoing message ends with the character code 1, and the text is turned into
            // bytes with the same Encoding.Default that dataArrival uses to read.
            this.Send(System.Text.Encoding.Default.GetBytes(this.mResponse.ToString() + Convert.ToChar(1)));
        }
        public void SendMessage(FuseBuilder message)
        {
            this.Send(System.Text.Encoding.Default.GetBytes(message.ToString() + Convert.ToChar(1)));
        }
        /// <summary>
        /// Any send failure ends the session; the mIsDisconnected guard keeps repeated failures
        /// from repeating the teardown.
        /// </summary>
        public void Send(byte[] data)
        {
            try { this.mSocket.Send(data); }
            catch { this.Disconnect(); }
        }
        #endregion
        //all message handlers here...
        private void registerGlobal()
        {
            // Maps each header number to its handler. The order of assignment does not matter, but
            // a header assigned twice keeps only the last handler.
            mMessages[2] = room_directory;
            mMessages[7] = GET_INFO;
            mMessages[8] = GET_CREDITS;
            mMessages[12] = FRIENDLIST_INIT;
            mMessages[16] = SUSERF;
            mMessages[17] = SRCHF;
            mMessages[18] = GETFVRF;
            mMessages[19] = ADD_FAVORITE_ROOM;
            mMessages[20] = DEL_FAVORITE_ROOM;
            mMessages[21] = GETFLATINFO;
            mMessages[24] = UPDATEFLAT;
            mMessages[25] = SETFLATINFO;
            mMessages[26] = SCR_GET_USER_INFO;
            mMessages[29] = CREATEFLAT;
            mMessages[48] = PICK_CRYFORHELP;
            mMessages[49] = GDATE;
            mMessages[53] = QUIT;
            mMessages[54] = GOVIADOOR;
            mMessages[57] = TRYFLAT;
            mMessages[59] = GOTOFLAT;
            mMessages[60] = G_HMAP;
            mMessages[61] = G_USRS;
            mMessages[62] = G_OBJS;
            mMessages[63] = G_ITEMS;
            mMessages[64] = G_STAT;
            mMessages[86] = CALL_FOR_HELP;
            mMessages[112] = Handler112;
            mMessages[126] = GETROOMAD;
            mMessages[129] = Handler129;
            mMessages[150] = NAVIGATE;
            mMessages[151] = GETUSERFLATCATS;
            mMessages[152] = GETFLATCAT;
            mMessages[153] = SETFLATCAT;
            mMessages[154] = GETSPACENODEUSERS;
            mMessages[157] = GETAVAILABLEBADGES;
            mMessages[182] = GETINTERST;
            mMessages[196] = PONG;
            mMessages[198] = CHANGECALLCATEGORY;
            mMessages[199] = MESSAGETOCALLER;
            mMessages[200] = MODERATIONACTION;
            mMessages[204] = SSO;
            mMessages[206] = INIT_CRYPTO;
            mMessages[230] = GET_GROUP_BADGES;
            mMessages[222] = GET_FURNI_RECYCLER_CONFIGURATION;
            mMessages[223] = GET_FURNI_RECYCLER_STATUS;
            mMessages[228] = GET_SOUND_SETTING;
            mMessages[237] = GET_PENDING_CALLS_FOR_HELP;
            mMessages[238] = DELETE_PENDING_CALLS_FOR_HELP;
            mMessages[264] = GET_RECOMMENDED_ROOMS;
            mMessages[315] = TEST_LATENCY;
            mMessages[321] = GET_IGNORE_LIST;
            mMessages[323] = FOLLOW_CRYFORHELP;
            mMessages[345] = CAN_CREATE_ROOMEVENT;
            mMessages[346] = CREATE_ROOMEVENT;
            mMessages[347] = QUIT_ROOMEVENT;
            mMessages[348] = EDIT_ROOMEVENT;
            mMessages[350] = GET_ROOMEVENTS_BY_TYPE;
            mMessages[360] = MSG_INIT_TUTORSERVICE;
            mMessages[370] = Handler370;
            // This index needs MAX_MESSAGE_ID to be at least 2002, or the write throws inside the
            // constructor.
            mMessages[2002] = Handler2002;
            mMessages[79] = LOOKTO;
            mMessages[75] = MOVE;
            mMessages[115] = GOAWAY;
            mMessages[116] = SWIMSUIT;
            mMessages[158] = SETBADGE;
            mMessages[263] = GET_USER_TAGS;
            mMessages[231] = GET_GROUP_DETAILS;
            mMessages[88] = STOP;
            mMessages[94] = WAVE;
            mMessages[93] = DANCE;
            mMessages[80] = CARRYDRINK;
            mMessages[52] = CHAT;
            mMessages[55] = SHOUT;
            mMessages[56] = WHISPER;
            mMessages[96] = ASSIGNRIGHTS;
            mMessages[97] = REMOVERIGHTS;
            mMessages[95] = KICKUSER;
            mMessages[320] = BANUSER;
            mMessages[98] = LETUSERIN;
            mMessages[261] = RATEFLAT;
            mMessages[101] = GCIX;
            mMessages[102] = GCAP;
            mMessages[100] = GPRC;
            mMessages[225] = START_FURNI_RECYCLING;
            mMessages[226] = CONFIRM_FURNI_RECYCLING;
            mMessages[65] = GETSTRIP;
            mMessages[66] = FLATPROPBYITEM;
            mMessages[90] = PLACESTUFF;
            mMessages[67] = ADDSTRIPITEM;
            mMessages[73] = MOVESTUFF;
            mMessages[214] = SETITEMSTATE;
            mMessages[74] = SETSTUFFDATA;
            mMessages[78] = PRESENTOPEN;
            mMessages[183] = CONVERT_FURNI_TO_CREDITS;
            mMessages[81] = INTODOOR;
            mMessages[28] = GETDOORFLAT;
            mMessages[77] = DICE_OFF;
            mMessages[76] = THROW_DICE;
            mMessages[215] = GET_ALIAS_LIST;
            mMessages[314] = SET_RANDOM_STATE;
            mMessages[83] = G_IDATA;
            mMessages[84] = SETITEMDATA;
            mMessages[85] = REMOVEITEM;
            mMessages[244] = GET_SONG_LIST;
            mMessages[245] = GET_PLAY_LIST;
            mMessages[221] = GET_SONG_INFO;
            mMessages[243] = UPDATE_PLAY_LIST;
            mMessages[254] = BURN_SONG;
            mMessages[248] = DELETE_SONG;
            mMessages[239] = NEW_SONG;
            mMessages[219] = INSERT_SOUND_PACKAGE;
            mMessages[220] = EJECT_SOUND_PACKAGE;
            mMessages[240] = SAVE_SONG_NEW;
            mMessages[241] = EDIT_SONG;
            mMessages[242] = SAVE_SONG_EDIT;
            mMessages[71] = TRADE_OPEN;
            mMessages[72] = TRADE_ADDITEM;
            mMessages[68] = TRADE_UNACCEPT;
            mMessages[69] = TRADE_ACCEPT;
            mMessages[70] = TRADE_CLOSE;
            mMessages[319] = IGNOREUSER;
            mMessages[322] = UNIGNORE_USER;
            mMessages[105] = BTCKS;
            mMessages[104] = SIGN;
            mMessages[106] = JUMPPERF;
            mMessages[107] = SPLASH_POSITION;
            //Games Snowwar Freeze Battleball
            mMessages[288] = IG_CHECK_DIRECTORY_STATUS;
            mMessages[301] = IG_GET_GAME_LIST;
            mMessages[302] = IG_GET_CREATE_GAME_INFO;
            mMessages[291] = IG_GET_LEVEL_HALL_OF_FAME;
            mMessages[289] = IG_ROOM_GAME_STATUS;
            mMessages[300] = IG_CREATE_GAME;
            mMessages[311] = IG_START_OBSERVING_GAME;
            mMessages[306] = IG_KICK_USER;
            mMessages[309] = IG_JOIN_GAME;
            mMessages[310] = IG_LEAVE_GAME;
            mMessages[307] = IG_START_GAME;
            mMessages[312] = IG_STOP_OBSERVING_GAME;
            mMessages[299] = IG_EXIT_GAME;
            mMessages[343] = MSG_ROOMDIMMER_CHANGE_STATE;
            mMessages[341] = MSG_ROOMDIMMER_GET_PRESETS;
            mMessages[342] = MSG_ROOMDIMMER_SET_PRESET;

            mMessages[213] = GET_FURNI_REVISIONS;

            mMessages[298] = GAME_CHAT;
            mMessages[317] = USER_START_TYPING;
            mMessages[318] = USER_CANCEL_TYPING;
        }
        private void registerMessenger()
        {
            // Called only from FRIENDLIST_INIT, after mUser.Messenger exists. The handlers below
            // all use the messenger, and their headers are unregistered until then.
            mMessages[15] = FRIENDLIST_UPDATE;
            mMessages[33] = MESSENGER_SENDMSG;
            mMessages[34] = FRIEND_INVITE;
            mMessages[37] = FRIENDLIST_ACCEPTFRIEND;
            mMessages[38] = FRIENDLIST_DECLINEFRIEND;
            mMessages[39] = FRIENDLIST_FRIENDREQUEST;
            mMessages[40] = FRIENDLIST_REMOVEFRIEND;
            mMessages[41] = Handler41;
            mMessages[233] = FRIENDLIST_GETFRIENDREQUESTS;
            mMessages[262] = FOLLOW_FRIEND;
        }
        public void sendNotice(string Notice)
        {
            // Uses its own FuseBuilder rather than mResponse, so it can be called without
            // replacing a reply another handler is building.
            FuseBuilder FB = new FuseBuilder(139);
            FB.AppendString(Notice);
            this.SendMessage(FB);
        }
        /// <summary>
        /// The only effect is to mark the client as having answered a ping.
        /// </summary>
        private void PONG()
        {
            //Request's from Client
            this.mPingOK = true;
        }
        /// <summary>
        /// Replies with header 277 and a single wired 0, whatever the request contains.
        /// </summary>
        private void INIT_CRYPTO()
        {
            mResponse.Initalize(277);
            mResponse.AppendWired(0);
            SendResponse();
        }
        /// <summary>
        /// Replies under header 257 with a fixed list of wired values and two strings; the content
        /// does not depend on the request or on the user.
        /// </summary>
        private void Handler2002()
        {
            mResponse.Initalize(257);

            mResponse.AppendWired(9);
            mResponse.AppendWired(0);
            mResponse.AppendWired(1);
            mResponse.AppendWired(1);
            mResponse.AppendWired(1);
            mResponse.AppendWired(3);
            mResponse.AppendWired(0);
            mResponse.AppendWired(2);
            mResponse.AppendWired(1);
            mResponse.AppendWired(4);
            mResponse.AppendWired(1);
            mResponse.AppendWired(5);
            mResponse.AppendString("dd-MM-yyyy");
            mResponse.AppendWired(7);
            mResponse.AppendWired(0);
            mResponse.AppendWired(8);
            mResponse.AppendString("/client");
            mResponse.AppendWired(9);
            mResponse.AppendWired(0);
            mResponse.AppendWired(1);
            mResponse.AppendWired(2);
            mResponse.AppendWired(-91);
            mResponse.AppendWired(-90);
            mResponse.AppendWired(59);
            mResponse.AppendWired(3);
            mResponse.AppendWired(13);
            mResponse.AppendWired(-2);
            mResponse.AppendWired(-9);
            mResponse.AppendWired(2);
            mResponse.AppendWired(1);
            mResponse.AppendWired(55);
            mResponse.AppendWired(51);
            mResponse.AppendWired(3);
            mResponse.AppendWired(85);
            mResponse.AppendWired(-3);
            mResponse.AppendWired(2);
            mResponse.AppendWired(3);
            mResponse.AppendWired(-3);
            mResponse.AppendWired(0);
            mResponse.AppendWired(2);
            mResponse.AppendWired(65);
            mResponse.AppendWired(-2);
            mResponse.AppendWired(11);
            mResponse.AppendWired(1);
            mResponse.AppendWired(78);
            mResponse.AppendWired(-70);
            mResponse.AppendWired(2);
            mResponse.AppendWired(98);
            mResponse.AppendWired(3910);
            mResponse.AppendWired(-28);
            mResponse.AppendWired(52);
            mResponse.AppendWired(-2);
            mResponse.AppendWired(2);
            mResponse.AppendWired(1);
            mResponse.AppendWired(0);
            mResponse.AppendWired(0);
            mResponse.AppendWired(-42);
            mResponse.AppendWired(3);
            mResponse.AppendWired(74);
            mResponse.AppendWired(-49);
            mResponse.AppendWired(2);
            mResponse.AppendWired(0);
            mResponse.AppendWired(-61);
            SendResponse();
        }
        /// <summary>
        /// Login handler: loads the user for the ticket string and either rejects the session or
        /// registers it and sends the start-up replies.
        /// </summary>
        private void SSO()
        {
            //Request's from clients
            string ticket = this.mRequest.PopString();

            //get user
            this.mUser = virtualUser.loadByTicket(ticket);
            // The client link is set before the ID check, so it is in place even for a rejected
            // login.
            this.mUser.Client = this;
            mPingOK = true;
            // An ID of 0 is treated as a failed login and the connection is closed without any
            // reply.
            if (this.mUser.ID == 0)
                this.Disconnect();
            else
            {
                string banreason = userManager.getBanReason(this.mUser.ID);
                // A non-empty ban reason means the user is banned; an empty string lets the login
                // go on.
                if (banreason != "")
                {
                    this.mResponse.Initalize(35);
                    this.mResponse.Append(banreason);
                    this.SendResponse();
                    // The 10000 ms delay gives the ban message time to be delivered before the
                    // socket closes, and this handler returns without waiting.
                    this.Disconnect(10000);
                }
                else
                {
                    //add user to list
                    Holo.Managers.userManager.addUser(this.mUser.ID, this.mUser);

                    //send rights
                    this.mResponse.Initalize(2);
                    // The replies go out in a fixed order: rights for the user's rank (header 2),
                    // club (290), login accepted (3), then allowance (455).
                    this.mResponse.Append(rankManager.fuseRights(this.mUser._Rank));
                    this.SendResponse();

                    //user club
                    this.mResponse.Initalize(290);
                    this.mResponse.AppendWired(1);
                    this.mResponse.AppendWired(0);
                    this.SendResponse();

                    //send authetication ok
                    this.mResponse.Initalize(3);
                    this.SendResponse();

                    //send user allowance
                    this.mResponse.Initalize(455);
                    this.mResponse.AppendWired(0);
                    this.mResponse.AppendChar(2);
                    this.SendResponse();
                }
            }
        }
        //Auth stuff + Tutorial
        private void GDATE()
        {
            // Replies under header 163 with today's server date in day-month-year form.
            this.mResponse.Initalize(163);
            this.mResponse.Append(DateTime.Today.ToString("dd-MM-yyyy"));
            this.SendResponse();
        }
        //Redeem voucher code
        private void Handler129()
        {
            // Voucher redemption; the code is passed to the database as a parameter.
            string code = this.mRequest.PopString();

            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("code", code);
                // A voucher is single-use. Its row is read and then deleted within the same
                // database client; only the session whose delete removes the row gets the credits.
                if (dbClient.Exists("SELECT * FROM vouchers WHERE voucher = @code"))
                {
                    int credits = dbClient.ReadInt32("SELECT credits FROM vouchers WHERE voucher = @code");
                    if (dbClient.ExecuteQuery("DELETE FROM vouchers WHERE voucher = @code") == 0)
                        return;
                    // The credits go to the in-memory balance first: a balance of 100 and a
                    // 25-credit voucher give 125, which is sent under header 6 and then written to
                    // the users row.
                    this.mUser._Credits += credits;
                    this.mResponse.Initalize(6);
                    this.mResponse.Append(this.mUser._Credits);
                    this.SendResponse();

                    this.mResponse.Initalize(212);
                    this.SendResponse();
                    // The stored balance is overwritten with the in-memory value, not increased by
                    // the voucher amount.
                    dbClient.ExecuteQuery("UPDATE users SET credits = '" + this.mUser._Credits + "' WHERE id = '" + this.mUser.ID + "'");
                }
                else
                {
                    // An unknown code gets header 213 with the value 1, and nothing is changed.
                    this.mResponse.Initalize(213);
                    this.mResponse.Append(1);
                    this.SendResponse();
                }
            }
        }
        //get own(ignore) list
        private void GET_IGNORE_LIST()
        {
            // This handler and the small ones below send nothing through mResponse themselves;
            // each only calls a refresh method on mUser, so each needs SSO to have loaded mUser
            // first.
            this.mUser.refreshIgnoreList();
        }
        //SCR_GET_USER_INFO (received)
        private void SCR_GET_USER_INFO()
        {
            this.mUser.refreshClub();
        }
        //Users Info (figure)
        private void GET_INFO()
        {
            mUser.refreshAppearance(false, true, false);
        }
        //Get credits
        private void GET_CREDITS()
        {
            mUser.refreshValueables(true, true, true);
        }
        //Get Available Badges
        private void GETAVAILABLEBADGES()
        {
            mUser.refreshBadges();
        }
        //OBJECTRECYCLER_CONFIGURATION
        private void GET_FURNI_RECYCLER_CONFIGURATION()
        {
            // Sends the recycler setup text under header 303, the same for every user.
            mResponse.Initalize(303);
            mResponse.Append(recyclerManager.setupString);
            SendResponse();
        }
        //OBJECTRECYCLER_STATUS
        private void GET_FURNI_RECYCLER_STATUS()
        {
            mResponse.Initalize(304);
            // The status text is looked up by this user's ID, so it needs SSO to have run.
            mResponse.Append(recyclerManager.sessionString(mUser.ID));
            SendResponse();
        }
        //INIT_TUTORSERVICE
        private void MSG_INIT_TUTORSERVICE()
        {
            // Replies under header 425 with the single boolean false.
            mResponse.Initalize(425);
            mResponse.AppendBoolean(false);
            this.SendResponse();
        }
        //getRoomGroupStatutes
        private void Handler370()
        {
            mUser.refreshGroupStatus();
        }
        //refreshSoundSettings
        private void GET_SOUND_SETTING()
        {
            // Replies under header 308 with true followed by a wired 0.
            this.mResponse.Initalize(308);
            this.mResponse.AppendBoolean(true);
            this.mResponse.AppendWired(0);
            this.SendResponse();
        }
        #region Messenger
        //initialize
        private void FRIENDLIST_INIT()
        {
            // A new messenger replaces any earlier one, so sending this message again reloads the
            // friend state from the user's ID.
            mUser.Messenger = new virtualMessenger(mUser.ID);
            this.mResponse.Initalize(12);
            this.mResponse.Append(mUser.Messenger.friendList());
            this.SendResponse();
            // The messenger handlers are registered after the friend list is sent; from then on
            // their headers dispatch instead of being logged as unregistered.
            this.registerMessenger();
        }
        /// <summary>
        /// Sends the pending friend requests under header 314; it is dispatched only after
        /// FRIENDLIST_INIT has registered it.
        /// </summary>
        private void FRIENDLIST_GETFRIENDREQUESTS()
        {
            this.mResponse.Initalize(314);
            this.mResponse.Append(mUser.Messenger.friendRequests());
            this.SendResponse();
        }
        //search friends
        private void Handler41()
        {

            // Search by user name: the matches are split into current friends and other users, and
            // both lists go into one reply under header 435.
            string searchKey = mRequest.PopString();

            List<DataRow> friendRows = new List<DataRow>();
            List<DataRow> nonFriendRows = new List<DataRow>();
            mResponse.Initalize(435);
            DataTable tablesearch = new DataTable();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // The key is wrapped in % wildcards, so a key "ab" matches every name containing
                // "ab". An empty key matches every user.
                dbClient.AddParamWithValue("input", '%' + searchKey + '%');
                tablesearch = dbClient.ReadDataTable("SELECT * FROM users WHERE name LIKE @input");
            }
            foreach (DataRow row in tablesearch.Rows)
            {
                // Each row is placed by a friendship check on the in-memory messenger, so the
                // search needs FRIENDLIST_INIT to have run.
                if (mUser.Messenger.hasFriendship(Convert.ToInt32(row["id"]))) friendRows.Add(row);
                else nonFriendRows.Add(row);
            }

            // Each list starts with its count, and every user record has the same layout: id,
            // name, mission, three online flags, then the figure for an online user or the last
            // visit for an offline one.
            this.mResponse.AppendWired(friendRows.Count);
            foreach (DataRow row in friendRows)
            {
                bool online = userManager.containsUser(Convert.ToInt32(row["id"]));
                this.mResponse.AppendWired(row["id"]);
                this.mResponse.AppendString(row["name"]);
                this.mResponse.AppendString(row["mission"]);
                this.mResponse.AppendBoolean(online);
                this.mResponse.AppendBoolean(online);
                this.mResponse.AppendChar(2);
                this.mResponse.AppendBoolean(online);
                if (online)
                {
                    this.mResponse.AppendString(row["figure"]);
                    this.mResponse.AppendChar(2);
                }
                else
                {
                    this.mResponse.AppendChar(2);
                    this.mResponse.AppendString(row["lastvisit"]);
                }
            }
            this.mResponse.AppendWired(nonFriendRows.Count);
            foreach (DataRow row in nonFriendRows)
            {
                bool online = userManager.containsUser(Convert.ToInt32(row["id"]));
                this.mResponse.AppendWired(row["id"]);
                this.mResponse.AppendString(row["name"]);
                this.mResponse.AppendString(row["mission"]);
                this.mResponse.AppendBoolean(online);
                this.mResponse.AppendBoolean(online);
                this.mResponse.AppendChar(2);
                this.mResponse.AppendBoolean(online);
                if (online)
                {
                    this.mResponse.AppendString(row["figure"]);
                    this.mResponse.AppendChar(2);
                }
                else
                {
                    this.mResponse.AppendChar(2);
                    this.mResponse.AppendString(row["lastvisit"]);
                }
            }
            this.SendResponse();
        }
        //add-friend
        private void FRIENDLIST_FRIENDREQUEST()
        {
            // Friend request by user name: it is stored only for an existing user who has no
            // pending request and no friendship with the sender.
            string _username = mRequest.PopString();
            int _userid = userManager.getUserID(_username);
            //If _user is online add request for _tuser;
            if (_userid > 0 && !mUser.Messenger.hasFriendRequests(_userid) && !mUser.Messenger.hasFriendship(_userid))
            {
                int requestid;
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    // The new request id is one more than the recipient's highest current id; a
                    // recipient whose highest id is 3 gets request 4.
                    requestid = dbClient.ReadInt32("SELECT MAX(requestid) FROM messenger_friendrequests WHERE userid_to = '" + _userid + "'") + 1;
                    dbClient.ExecuteQuery("INSERT INTO messenger_friendrequests(userid_to,userid_from,requestid) VALUES ('" + _userid + "','" + mUser.ID + "','" + requestid + "')");
                }
                FuseBuilder FB = new FuseBuilder(132);
                FB.AppendWired(1);
                FB.AppendString(mUser._Username);
                FB.AppendString(mUser.ID);
                // The request is stored either way, but the live notice (header 132) is pushed
                // only when the recipient is online.
                if (userManager.containsUser(_userid))
                    userManager.getUser(_userid).Client.SendMessage(FB);
            }
        }
        //Accept friend-request
        private void FRIENDLIST_ACCEPTFRIEND()
        {
            // Reads a count and then that many request ids. For each known id it links both users
            // and deletes the request, then sends all the new buddies in one header-13 reply.
            int count = this.mRequest.PopWiredInt();
            int resultcount = 0;
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            // A single buddy object for this user is built once and reused as the entry added to
            // each accepted sender's online messenger.
            virtualBuddy _user = new virtualBuddy(mUser.ID);
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                for (int i = 0; i < count; i++)
                {
                    int requestid = mRequest.PopWiredInt();
                    int _userid = dbClient.ReadInt32("SELECT userid_from FROM messenger_friendrequests WHERE userid_to = '" + mUser.ID + "' AND requestid = '" + requestid + "'");
                    // An unknown request id is skipped.
                    if (_userid == 0) continue;
                    virtualBuddy _tuser = new virtualBuddy(_userid);
                    result.Append(_tuser.ToString(true));
                    resultcount++;
                    mUser.Messenger.addBuddy(_tuser, false);
                    if (userManager.containsUser(_userid))
                        userManager.getUser(_userid).Messenger.addBuddy(_user, true);
                    // One friendship row is stored, with the sender as userid and this user as
                    // friendid; REMOVEFRIEND matches either direction.
                    dbClient.ExecuteQuery("INSERT INTO messenger_friendships(userid,friendid) VALUES ('" + _userid + "','" + mUser.ID + "')");
                    dbClient.ExecuteQuery("DELETE FROM messenger_friendrequests WHERE userid_to = '" + mUser.ID + "' AND requestid = '" + requestid + "' LIMIT 1");
                }
            }
            // When no id matched, no reply is sent. With a count of 3 and one unknown id,
            // resultcount is 2 and two buddies are sent.
            if (resultcount > 0)
            {
                this.mResponse.Initalize(13);
                this.mResponse.AppendWired(0);
                this.mResponse.AppendWired(1);
                this.mResponse.AppendWired(resultcount);
                this.mResponse.Append(result.ToString());
                this.SendResponse();
            }
        }
        //DECLINE_FRIEND_REQUEST
        private void FRIENDLIST_DECLINEFRIEND()
        {
            // Deletes each listed request addressed to this user and sends no reply; an id that
            // matches nothing deletes nothing.
            int count = this.mRequest.PopWiredInt();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                for (int i = 0; i < count; i++)
                {
                    int requestid = mRequest.PopWiredInt();
                    dbClient.ExecuteQuery("DELETE FROM messenger_friendrequests WHERE userid_to = '" + mUser.ID + "' AND requestid = '" + requestid + "' LIMIT 1");
                }
            }
        }
        //Remove_friend
        private void FRIENDLIST_REMOVEFRIEND()
        {
            // The first wired int is read and not used; the second is the friend to remove, from
            // both in-memory messengers and from the database.
            int count = this.mRequest.PopWiredInt();
            int userid = this.mRequest.PopWiredInt();
            mUser.Messenger.removeBuddy(userid);
            if (userManager.containsUser(userid))
                userManager.getUser(userid).Messenger.removeBuddy(mUser.ID);
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // Matches the friendship row in either direction, since ACCEPTFRIEND stores it
                // with the sender first.
                dbClient.ExecuteQuery("DELETE FROM messenger_friendships WHERE (userid = '" + mUser.ID + "' AND friendid = '" + userid + "') OR (userid = '" + userid + "' AND friendid = '" + mUser.ID + "') LIMIT 1");
            }
        }
        //Send Chat-Message
        private void MESSENGER_SENDMSG()
        {
            // The text is passed through the swear-word filter before it is checked or forwarded.
            int userid = this.mRequest.PopWiredInt();
            string message = Holo.Managers.stringManager.filterSwearwords(this.mRequest.PopString());
            // -1 means "no error". Code 4 means the target is not a friend, and code 5 means the
            // friend is offline.
            int errormessage = -1;
            if (!mUser.Messenger.hasFriendship(userid))
                errormessage = 4;
            else if (!mUser.Messenger.containsOnlineBuddy(userid))
                errormessage = 5;
            else
            {
                FuseBuilder FB = new FuseBuilder(134);
                FB.AppendWired(mUser.ID);
                FB.AppendString(message);
                // The two checks above ensure that the friend is known and online before the
                // lookup sends header 134 with the sender's ID and the text.
                userManager.getUser(userid).Client.SendMessage(FB);

            }

            if (errormessage != -1)
            {
                // Failures are reported back to the sender only, under header 261 with the error
                // code and the sender's own ID.
                this.mResponse.Initalize(261);
                this.mResponse.AppendWired(errormessage);
                this.mResponse.AppendWired(mUser.ID);
                this.SendResponse();
            }
        }
        private void FRIENDLIST_UPDATE()
        {
            // Sends the messenger's pending changes under header 13, the same header ACCEPTFRIEND
            // uses for new buddies.
            mResponse.Initalize(13);
            mResponse.Append(mUser.Messenger.getUpdates());
            SendResponse();
        }
        #endregion
    }
}
