/*
 * Handles in-room client requests on the partial GameClient: buying catalogue products (including
 * gifts and deals), furniture recycling sessions, placing, moving and picking up furniture,
 * opening presents, cashing in credit furniture, teleports, dice, wheels, randomizers, sticky
 * notes and sound machine lists. Handlers read their arguments from mRequest and check the state
 * of mUser (room, room user, public room, rights or ownership), usually returning silently when a
 * check fails. They then update the database through short-lived Eucalypt.dbManager clients and
 * the room's floor and wall item managers. Replies go to this client through mResponse (Initalize,
 * Append, then SendResponse) or to the whole room through a FuseBuilder passed to
 * Room.SendMessage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Holo.Source.Virtual;
using Holo.Virtual.Rooms;
using Holo.Virtual.Rooms.Items;
using Ion.Storage;

namespace Holo.Source.Virtual
{
    public partial class GameClient
    {

        #region New Catalogue handling
        /// <summary>
        /// Buys a catalogue product for the user or as a gift. Charges credits, inserts the
        /// furniture rows, then refreshes the hand of whoever received them. Any failed check
        /// returns before credits are touched.
        /// </summary>
        private void GPRC()
        {
            // The request fields are separated by carriage returns: index 1 is the page, 3 the
            // item, 4 extra data (wallpaper value or trophy text), 5 the gift flag, 6 the
            // recipient name and 7 the gift message.
            string[] data = mRequest.Content.Split(Convert.ToChar(13));
            string pageIndex = data[1], itemID = data[3];
            Holo.Source.Virtual.Catalogue.cataloguePage page = Holo.Managers.catalogueManager.getPage(pageIndex);
            // The product is only looked up when the page was found, so the single null check
            // below covers both lookups.
            Holo.Source.Virtual.Catalogue.catalogueProduct product = page == null ? null : Holo.Managers.catalogueManager.getProduct(itemID, page.IndexID);

            if (page != null && product != null)
            {
                // Pages above the user's rank are refused without any reply.
                if (page.MinRank > mUser._Rank)
                    return;

                Holo.Source.Virtual.Catalogue.itemTemplate template = Holo.Managers.catalogueManager.getItem(product.mTemplateID);

                // By default the buyer receives the item. A roomID of 0 puts the rows in the hand,
                // and a presentID of 0 means the purchase is not a gift.
                int reciverid = mUser.ID, presentID = 0, roomID = 0;
                string reciverName;

                // The cost is checked against the cached credit balance before anything is
                // written, so a refused purchase changes nothing.
                if (product.mCost > mUser._Credits)
                {
                    mResponse.Initalize(68);
                    SendResponse();
                    return;
                }

                // A gift flag of "1" wraps the purchase in a present owned by the recipient.
                if (data[5] == "1")
                {
                    reciverName = data[6];

                    // Sending a gift to yourself skips the name lookup and keeps reciverid as the
                    // buyer's id.
                    if (reciverName != mUser._Username)
                    {
                        using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        {
                            dbClient.AddParamWithValue("reciver", reciverName);
                            reciverid = dbClient.ReadInt32("SELECT id FROM users WHERE name = @reciver");
                            // A result of 0 from ReadInt32 is treated as no user with that name,
                            // and the name is echoed back to the client.
                            if (reciverid == 0) //Reciver doesn't exist. :(
                            {
                                mResponse.Initalize(76);
                                mResponse.Append(reciverName);
                                SendResponse();
                                return;
                            }
                        }
                    }
                    using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    {
                        // Inserts the present wrapper itself for the recipient. Its var is "!"
                        // followed by the swear-filtered gift message.
                        dbClient.AddParamWithValue("tid", Holo.Managers.catalogueManager.generatePresent().ID);
                        dbClient.AddParamWithValue("reciver", reciverid);
                        dbClient.AddParamWithValue("var", "!" + Holo.Managers.stringManager.filterSwearwords(data[7]));
                        dbClient.ExecuteQuery("INSERT INTO furniture(tid,ownerid,var) VALUES (@tid,@reciver,@var)");
                    }
                    // lastItemID is taken as the id of the present row just inserted. The contents
                    // are then linked to it through handlePurchase.
                    presentID = Holo.Managers.catalogueManager.lastItemID;
                    // The gift contents are stored with roomid -1 rather than 0, so they stay out
                    // of the hand. PRESENTOPEN later sets them back to 0.
                    roomID = -1;
                }

                // Credits are deducted in memory and sent to the client before the items are
                // written. For example, a balance of 100 and a cost of 25 sends and stores 75.
                mUser._Credits -= product.mCost;
                mResponse.Initalize(6);
                mResponse.Append(mUser._Credits);
                SendResponse();

                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("credits", mUser._Credits);
                    dbClient.AddParamWithValue("userid", mUser.ID);
                    dbClient.ExecuteQuery("UPDATE users SET credits = @credits WHERE id = @userid");
                }

                // Item ids starting with "deal" expand into several templates. Each deal entry
                // inserts mItemCount rows: two entries with counts 3 and 1 give four inserts and
                // four handlePurchase calls.
                if (itemID.StartsWith("deal"))
                {
                    List<Holo.Source.Virtual.Catalogue.catalogueDeal> Deals = Holo.Managers.catalogueManager.getDeals(product.mID);
                    using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    {
                        foreach (Holo.Source.Virtual.Catalogue.catalogueDeal Deal in Deals)
                        {
                            for (int i = 0; i < Deal.mItemCount; i++)
                            {
                                dbClient.ExecuteQuery("INSERT INTO furniture(tid,ownerid,roomid) VALUES ('" + Deal.mTemplateID + "','" + reciverid + "','" + roomID + "')");
                                Holo.Managers.catalogueManager.handlePurchase(Deal.mTemplateID, reciverid, roomID, 0, presentID);
                            }
                        }
                    }
                }
                else
                {
                    using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    {
                        dbClient.AddParamWithValue("tid", product.mTemplateID);
                        dbClient.AddParamWithValue("reciver", reciverid);
                        dbClient.AddParamWithValue("roomid", roomID);
                        // Single product: one row for the template, owned by the recipient and
                        // placed in the hand or in the gift.
                        dbClient.ExecuteQuery("INSERT INTO furniture(tid,ownerid,roomid) VALUES (@tid,@reciver,@roomid)");
                    }

                    // Wallpaper, landscape and floor products carry a numeric value in field 4,
                    // which is handed to handlePurchase instead of the room id.
                    if ((template.posterString != null && (template.posterString[0] == "wallpaper" || template.posterString[0] == "landscape")) || template.Sprite == "floor")
                    {
                        // Parsed with the invariant culture, so the value must use a dot as its
                        // decimal separator, for example "1.5".
                        double value = double.Parse(data[4], System.Globalization.CultureInfo.InvariantCulture);
                        // This branch passes 0 as the room even for a gift, while the other
                        // branches pass roomID.
                        Holo.Managers.catalogueManager.handlePurchase(template.ID, reciverid, 0, value, presentID);
                    }
                    else if (template.Sprite.StartsWith("prizetrophy"))
                    {
                        // The trophy var is the buyer's name, today's date as dd-MM-yyyy and the
                        // inscription from field 4, separated by tabs.
                        string customVar = mUser._Username + "\t" + DateTime.Today.ToString("dd-MM-yyyy") + "\t" + data[4];
                        using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        {
                            dbClient.AddParamWithValue("var", customVar);
                            // lastItemID is relied on to still point at the row inserted just
                            // above, so no other insert may run between the two statements.
                            dbClient.AddParamWithValue("id", Holo.Managers.catalogueManager.lastItemID);
                            dbClient.ExecuteQuery("UPDATE furniture SET var = @var WHERE id = @id");
                        }
                        Holo.Managers.catalogueManager.handlePurchase(template.ID, reciverid, roomID, 0, presentID);
                    }
                    else
                        Holo.Managers.catalogueManager.handlePurchase(template.ID, reciverid, roomID, 0, presentID);
                }

                // Hands are only refreshed while the buyer is in a private room. A recipient who
                // is someone else is refreshed only when userManager reports them online.
                if (mUser.Room != null && mUser.roomUser != null && !mUser._inPublicroom)
                {
                    if (reciverid == mUser.ID)
                        mUser.refreshHand("last");
                    else if (Holo.Managers.userManager.containsUser(reciverid))
                    {
                        Holo.Managers.userManager.getUser(reciverid).refreshHand("last");
                    }
                }
            }
        }
        #endregion

        #region Recycler Code
        /// <summary>
        /// Opens a recycling session. The request holds an item count followed by that many item
        /// ids. Every item must be in the user's hand and is moved to roomid -2 while the session
        /// lasts.
        /// </summary>
        private void START_FURNI_RECYCLING()
        {
            // The session is refused without a reply when recycling is disabled, when the user is
            // outside a room or already has a session, or when no reward matches the count.
            if (!Eucalypt.Config.GetBoolean("recycling.enabled"))
                return;

            if (mUser.Room == null)
                return;

            if (Holo.Managers.recyclerManager.sessionExists(mUser.ID))
                return;

            int count = mRequest.PopWiredInt();
            if (!Holo.Managers.recyclerManager.rewardExists(count))
                return;

            // The message is initialised before the loop, so both the failure reply and the
            // success reply use the same message id.
            mResponse.Initalize(304);
            // The session exists before the items are checked, so a failure inside the loop has to
            // drop it again.
            Holo.Managers.recyclerManager.createSession(mUser.ID, count);

            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                for (int i = 0; i < count; i++)
                {
                    int itemID = mRequest.PopWiredInt();
                    // An item qualifies only if it is owned by the user and has roomid 0, meaning
                    // it sits in the hand. Setting it to -2 takes it out of the hand for the
                    // session.
                    if (dbClient.Exists("SELECT id FROM furniture WHERE id = '" + itemID + "' AND ownerid = '" + mUser.ID + "' AND roomid = '0'"))
                        dbClient.ExecuteQuery("UPDATE furniture SET roomid = '-2' WHERE id = '" + itemID + "' LIMIT 1");
                    else
                    {
                        // On the first item that does not qualify, the session is dropped and a
                        // single wired 0 is sent. The remaining ids in the request are not read.
                        Holo.Managers.recyclerManager.dropSession(mUser.ID, true);
                        mResponse.AppendWired(0);
                        SendResponse();
                        return;
                    }
                }
            }

            // On success the reply carries the session description built by the recycler manager,
            // and the hand is refreshed because items have left it.
            mResponse.Append(Holo.Managers.recyclerManager.sessionString(mUser.ID));
            SendResponse();

            mUser.refreshHand("update");
        }

        /// <summary>
        /// Finishes a recycling session. The wired boolean says whether the user accepted; a reward
        /// is only granted when the session is also ready.
        /// </summary>
        private void CONFIRM_FURNI_RECYCLING()
        {
            if (!Eucalypt.Config.GetBoolean("recycling.enabled") || mUser.Room == null || !Holo.Managers.recyclerManager.sessionExists(mUser.ID))
                return;

            bool success = mRequest.PopWiredBoolean();
            if (success && Holo.Managers.recyclerManager.sessionReady(mUser.ID))
                Holo.Managers.recyclerManager.rewardSession(mUser.ID);

            // The session is dropped on both accept and cancel, with the flag passed so the
            // manager knows which outcome to apply.
            Holo.Managers.recyclerManager.dropSession(mUser.ID, success);

            mResponse.Initalize(304);
            // The session string is built after dropping, so the client receives the state after
            // the session has ended.
            mResponse.Append(Holo.Managers.recyclerManager.sessionString(mUser.ID));
            SendResponse();

            // An accepted session refreshes with "last" to show the new reward items, while a
            // cancel refreshes with "new".
            if (success)
                mUser.refreshHand("last");//get the reward(s)
            else
                mUser.refreshHand("new");
        }
        #endregion

        #region Undefined
        private void GETSTRIP()
        {
            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            // The raw request content is passed as the refresh mode. Elsewhere in this class the
            // modes used are "last", "update" and "new".
            mUser.refreshHand(mRequest.Content);
        }
        /// <summary>
        /// Applies a wallpaper, floor or landscape item from the hand to the current room. The
        /// content has the form "type/itemid". The item is consumed once the room row is updated.
        /// </summary>
        private void FLATPROPBYITEM()
        {
            if (!mUser._hasRights) return; //User doesn't have rights.

            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            string content = mRequest.Content;
            int itemID = Convert.ToInt32(content.Split('/')[1]);
            string wallpaperType = mRequest.Content.Split('/')[0];

            // Only these three types are accepted. That also limits the room column named in the
            // UPDATE below to one of these three values.
            if (wallpaperType != "wallpaper" && wallpaperType != "floor" && wallpaperType != "landscape") return; //Where would they try to set? Westeros?

            DataRow row;
            using (var dbClient = Eucalypt.dbManager.GetClient())
            {
                // The item must be owned by the user and lie in the hand (roomid 0).
                row = dbClient.ReadDataRow("SELECT tid,var FROM furniture WHERE id = '" + itemID + "' AND ownerid = '" + mUser.ID + "' AND roomid = '0'");
            }

            if (row == null) return; //Not in the user's hand.

            Holo.Source.Virtual.Catalogue.itemTemplate template = Holo.Managers.catalogueManager.getItem(Convert.ToInt32(row[0]));
            // Either the template's sprite or the first entry of its poster string must equal the
            // requested type.
            if (template.Sprite != wallpaperType && template.posterString[0] != wallpaperType) return; //No trickery here.

            FuseBuilder MessageBuilder = new FuseBuilder(46);
            MessageBuilder.Append(wallpaperType);
            MessageBuilder.Append("/");
            // Commas in the stored value are turned into dots, so "1,5" is broadcast and saved as
            // "1.5".
            MessageBuilder.Append(row[1].ToString().Replace(',', '.'));
            mUser.Room.SendMessage(MessageBuilder);

            // The room is told first, then the room row is updated and the hand item is deleted.
            using (var dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("value", row[1].ToString().Replace(',', '.'));
                dbClient.ExecuteQuery("UPDATE rooms SET " + wallpaperType + " = @value WHERE id = '" + mUser._roomID + "'");
                dbClient.ExecuteQuery("DELETE FROM furniture WHERE id = '" + itemID + "'");
            }
        }
        /// <summary>
        /// Places an item from the hand into the room. The content starts with the item id followed
        /// by a space. Wall items take the rest of the content as their position, while floor items
        /// take x, y and rotation.
        /// </summary>
        private void PLACESTUFF()
        {
            if (!mUser._hasRights) return; //User doesn't have rights.

            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            string content = mRequest.Content;
            int itemID = Convert.ToInt32(content.Split(' ')[0]);
            DataRow row;

            using (var dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("itemid", itemID);
                dbClient.AddParamWithValue("userid", mUser.ID);
                row = dbClient.ReadDataRow("SELECT tid,var FROM furniture WHERE id = @itemid AND ownerid = @userid AND roomid = '0'");
            }

            // Only rows owned by the user and still in the hand (roomid 0) can be placed.
            if (row == null) return; //User can't place an item that isn't his.

            Holo.Source.Virtual.Catalogue.itemTemplate template = Holo.Managers.catalogueManager.getItem(Convert.ToInt32(row[0]));

            // A template TypeID of 0 marks a wall item; anything else is handled as a floor item.
            if (template.TypeID == 0) //Wall item.
            {
                // Skips the id and one separator, so content "57 abc" yields the position "abc".
                string wallPosition = mRequest.Content.Substring(itemID.ToString().Length + 1);

                // An empty string from wallPositionOK means the position was rejected, and the
                // special cases below are skipped.
                string placementOK = Holo.Managers.catalogueManager.wallPositionOK(wallPosition);
                if (placementOK != "")
                {
                    // Sticky notes sit in the hand as a stack whose var is the count. Placing one
                    // decrements the stack, or deletes it at 1, and creates a fresh note row.
                    if (template.Sprite.StartsWith("post.it"))
                    {
                        using (var dbClient = Eucalypt.dbManager.GetClient())
                        {
                            if (Convert.ToInt32(row[1]) > 1)
                                dbClient.ExecuteQuery("UPDATE furniture SET var = var - 1 WHERE id = '" + itemID + "' LIMIT 1");
                            else
                                dbClient.ExecuteQuery("DELETE FROM furniture WHERE id = '" + itemID + "' LIMIT 1");

                            // The new note row has colour FFFF33. Its id from lastItemID replaces
                            // itemID, so the stickies row and the room item use the new id.
                            dbClient.ExecuteQuery("INSERT INTO furniture(tid,ownerid,var) VALUES ('" + template.ID + "','" + mUser.ID + "','FFFF33')");
                            itemID = Holo.Managers.catalogueManager.lastItemID;
                            dbClient.ExecuteQuery("INSERT INTO furniture_stickies(id) VALUES ('" + itemID + "')");

                            mUser.Room.wallItemManager.addItem(itemID, template, placementOK, "FFFF33", true);
                        }
                    }
                    else if (template.Sprite.StartsWith("dimmer_") || template.Sprite == "roomdimmer")
                    {
                        using (var dbClient = Eucalypt.dbManager.GetClient())
                        {
                            // Room dimmers also record the room in furniture_moodlight under the
                            // item's id.
                            dbClient.ExecuteQuery("UPDATE furniture_moodlight SET roomid = '" + mUser._roomID + "' WHERE id = '" + itemID + "' LIMIT 1");
                        }
                    }
                }
                mUser.Room.wallItemManager.addItem(itemID, template, placementOK, row[1].ToString(), true);
            }
            else //Floor item.
            {
                // A soundMachineID above 0 means the room already has a trax machine or jukebox,
                // so a second one is refused with a notice.
                if ((template.SoundMachine || template.Jukebox) && mUser.Room.floorItemManager.soundMachineID > 0)
                {
                    sendNotice("You can't have more than 1 jukebox or trax in the room!");
                    return;
                }

                // Floor content is "id x y rot". int.Parse and byte.Parse throw on a missing or
                // non-numeric field, and on a rotation outside 0 to 255.
                string[] stuffData = mRequest.Content.Split(' ');
                int x = int.Parse(stuffData[1]);
                int y = int.Parse(stuffData[2]);
                byte rot = byte.Parse(stuffData[3]);
                byte type = Holo.Managers.catalogueManager.getItem(template.ID).TypeID;

                mUser.Room.floorItemManager.placeItem(itemID, template.ID, x, y, type, rot);
            }
        }
        /// <summary>
        /// Picks up a room item back into the hand. Only the room owner may do this, and the item
        /// id is the third space-separated field.
        /// </summary>
        private void ADDSTRIPITEM()
        {
            if (!mUser._isOwner) return; //User isn't owner, no rights to mess with that >(

            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            string content = mRequest.Content;
            int itemID = Convert.ToInt32(content.Split(' ')[2]);

            // Floor items are checked first, then wall items. Sticky notes are excluded here and
            // are removed through REMOVEITEM instead.
            if (mUser.Room.floorItemManager.containsItem(itemID))
                mUser.Room.floorItemManager.removeItem(itemID, mUser.ID);
            else if (mUser.Room.wallItemManager.containsItem(itemID) && !mUser.Room.wallItemManager.getItem(itemID).Sprite.StartsWith("post.it"))
                mUser.Room.wallItemManager.removeItem(itemID, mUser.ID);
            else return; //User can't remove an item that doesn't exist in the room...

            // The hand is refreshed only when an item was actually removed, because the else
            // branch returns first.
            mUser.refreshHand("update");
        }
        /// <summary>
        /// Moves a floor item already in the room to new coordinates and rotation, using the same
        /// "id x y rot" layout as PLACESTUFF. Ids that are not floor items are ignored.
        /// </summary>
        private void MOVESTUFF()
        {
            if (!mUser._hasRights) return; //User doesn't have rights.

            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            string content = mRequest.Content;
            int itemID = Convert.ToInt32(content.Split(' ')[0]);

            if (mUser.Room.floorItemManager.containsItem(itemID))
            {
                string[] stuffData = mRequest.Content.Split(' ');
                int x = int.Parse(stuffData[1]);
                int y = int.Parse(stuffData[2]);
                byte rot = byte.Parse(stuffData[3]);

                mUser.Room.floorItemManager.relocateItem(itemID, x, y, rot);
            }
        }

        private void SETITEMSTATE()
        {
            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            // The id arrives as a string and is parsed with Int32.Parse, so non-numeric input
            // throws. The state is a wired integer handed on to the wall item manager.
            int itemID = Int32.Parse(mRequest.PopString());
            int state = mRequest.PopWiredInt();

            mUser.Room.wallItemManager.toggleItemStatus(itemID, state);
        }
        private void SETSTUFFDATA()
        {
            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            int itemID = Int32.Parse(mRequest.PopString());
            string data = mRequest.PopString();

            // Rights are not required here. Instead the flag is passed along, so the floor item
            // manager decides what the user may toggle.
            mUser.Room.floorItemManager.toggleItemStatus(itemID, data, mUser._hasRights);
        }

        /// <summary>
        /// Opens a present placed in the room. Its contents go back to the owner's hand, the client
        /// is told which item it held, and the present is removed.
        /// </summary>
        private void PRESENTOPEN()
        {
            if (!mUser._isOwner) return; //You'd be a fool if you allowed others to mess with your Presents...

            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            int itemID = Convert.ToInt32(mRequest.Content);

            if (!mUser.Room.floorItemManager.containsItem(itemID)) return;

            int GiftID = 0;
            DataColumn itemIDs;
            using (var dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("itemid", itemID);
                // furniture_presents maps a present's id to the ids of the furniture inside it.
                itemIDs = dbClient.ReadDataColumn("SELECT itemid FROM furniture_presents WHERE id = @itemid");

                // Each contained row gets roomid 0, which puts it in the hand. GiftID ends up
                // holding the template of the last row read.
                foreach (DataRow dRow in itemIDs.Table.Rows)
                {
                    dbClient.AddParamWithValue("id", dRow[0]);
                    //Put the item back into the users inventory
                    dbClient.ExecuteQuery("UPDATE furniture SET roomid = '0' WHERE id = @id");
                    //Lets keep the last GiftID to send to the users client
                    GiftID = dbClient.ReadInt32("SELECT tid FROM furniture WHERE id = @id");
                }
            }

            // Only the last contained item's template is described to the client, even when the
            // present held several.
            Holo.Source.Virtual.Catalogue.itemTemplate Template = Holo.Managers.catalogueManager.getItem(GiftID);

            //Lets send the users client the Data for putting the gift back into his inventory after it is opened
            mResponse.Initalize(129);
            // The sprite is written twice. Wall templates (TypeID 0) then add a space and the
            // colour, while floor templates add their length, width and colour.
            mResponse.AppendString(Template.Sprite, 13);
            mResponse.Append(Template.Sprite);
            if (Template.TypeID == 0)
            {
                mResponse.Append(" ");
                mResponse.AppendString(Template.Colour, 13);
            }
            else
            {
                mResponse.AppendChar(13);
                mResponse.AppendString(Template.Length, 30);
                mResponse.AppendString(Template.Width, 30);
                mResponse.Append(Template.Colour);
            }

            using (var dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("itemid", itemID);
                // The mapping rows are deleted once the contents are back in the hand.
                dbClient.ExecuteQuery("DELETE FROM furniture_presents WHERE id = @itemid");
            }

            // The present is removed from the room with 0 as the second argument before the reply
            // is sent, and the hand is then refreshed with "last".
            mUser.Room.floorItemManager.removeItem(itemID, 0);
            SendResponse();
            mUser.refreshHand("last");
        }
        #endregion
        #region Furni Handling in Rooms
        /// <summary>
        /// Cashes in a credit furniture item for the room owner. Its sprite must start with "cf_",
        /// and the number after the first underscore is the value: "cf_50_goldbar" gives 50
        /// credits.
        /// </summary>
        private void CONVERT_FURNI_TO_CREDITS()
        {
            if (!mUser._isOwner) return; //Only the owner can do that hehe.

            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            int id = mRequest.PopWiredInt();

            if (mUser.Room.floorItemManager.containsItem(id))
            {
                string CreditFurniSprite = mUser.Room.floorItemManager.getItem(id).Sprite;
                if (CreditFurniSprite.Substring(0, 3).ToLower() != "cf_") return; //No haxing son~ :3

                int VirtualCreditsToAdd = 0;

                // A sprite whose second part is not a number returns before the item is removed,
                // so nothing changes.
                try
                {
                    VirtualCreditsToAdd = Int32.Parse(CreditFurniSprite.Split('_')[1]);
                }
                catch
                {
                    return; //No haxing kthx :3
                }

                // The item is removed first, then credits are added in memory, sent to the client
                // and written to the users table as the new total.
                mUser.Room.floorItemManager.removeItem(id, 0);
                mUser._Credits += VirtualCreditsToAdd;
                mResponse.Initalize(6);
                mResponse.Append(mUser._Credits);
                SendResponse();

                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.ExecuteQuery("UPDATE users SET credits = '" + mUser._Credits + "' WHERE id = '" + mUser.ID + "' LIMIT 1");
                }
            }
        }

        /// <summary>
        /// Walks the user into a teleporter door. Item Z is used as the door's facing, and the user
        /// must stand on the tile in front of it.
        /// </summary>
        private void INTODOOR()
        {
            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            int itemid = int.Parse(mRequest.Content);

            if (mUser.Room.floorItemManager.containsItem(itemid))
            {
                Holo.Virtual.Rooms.Items.floorItem door = mUser.Room.floorItemManager.getItem(itemid);

                // For Z 2 the user must be one tile east. With a door at (5,5) that means standing
                // at (6,5); for Z 4 the user must be at (5,6). Other Z values skip the position
                // check.
                if (door.Z == 2 && (mUser.roomUser.X != door.X + 1 || mUser.roomUser.Y != door.Y)) return; //Faulty path.
                if (door.Z == 4 && (mUser.roomUser.X != door.X || mUser.roomUser.Y != door.Y + 1)) return; //Faulty path.

                // goalX is reset before the move so no earlier walking goal remains.
                mUser.roomUser.goalX = -1;
                mUser.Room.moveUser(mUser.roomUser, door.X, door.Y, true, false);
            }
        }
        /// <summary>
        /// Uses a teleporter the user is standing on. It looks up the linked teleporter and the
        /// room that one stands in, then starts the teleport asynchronously.
        /// </summary>
        private void GETDOORFLAT()
        {
            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            int itemid = int.Parse(mRequest.Content);

            if (mUser.Room.floorItemManager.containsItem(itemid))
            {
                Holo.Virtual.Rooms.Items.floorItem door = mUser.Room.floorItemManager.getItem(itemid);

                if (mUser.roomUser.X != door.X || mUser.roomUser.Y != door.Y) return; //Faulty path...

                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    // teleportid holds the id of the paired teleporter, and that row's roomid
                    // tells where it stands.
                    int entryid = dbClient.ReadInt32("SELECT teleportid FROM furniture WHERE id = '" + itemid + "'");
                    int roomid = dbClient.ReadInt32("SELECT roomid FROM furniture WHERE id = '" + entryid + "'");
                    // Only a positive room id starts the teleport; 0 would mean the partner is in
                    // a hand. BeginInvoke runs useTeleporter on the thread pool, so this handler
                    // returns without waiting.
                    if (roomid > 0)
                        new Holo.Virtual.Users.virtualUser.TeleporterUsageSleep(mUser.useTeleporter).BeginInvoke(door, entryid, roomid, null, null);
                }
            }
        }

        /// <summary>
        /// Switches off a dice. The user must be within one tile in any direction, diagonals
        /// included, and the dice value is reset to "0".
        /// </summary>
        private void DICE_OFF()
        {
            if (mUser.Room == null) return;
            if (mUser.roomUser == null) return;
            if (mUser._inPublicroom) return;

            int itemID = Convert.ToInt32(mRequest.Content);

            if (!mUser.Room.floorItemManager.containsItem(itemID)) return;

            floorItem Dice = mUser.Room.floorItemManager.getItem(itemID);

            string diceType = Dice.Sprite;

            if (diceType != "edice" && diceType != "edicehc") return;

            // With a dice at (3,3), a user at (4,2) passes and a user at (5,3) is rejected.
            if ((Math.Abs(mUser.roomUser.X - Dice.X) > 1 || Math.Abs(mUser.roomUser.Y - Dice.Y) > 1)) return;

            Dice.Var = "0";

            FuseBuilder response = new FuseBuilder(90);
            response.Append(itemID);
            response.Append(' ');
            // The message carries the item id, a space and the item id multiplied by 38. For item
            // 10 that is "10 380".
            response.Append(itemID * 38);

            mUser.Room.SendMessage(response);

            using (DatabaseClient commitChanges = Eucalypt.dbManager.GetClient())
            {
                commitChanges.ExecuteQuery("UPDATE furniture SET var = '0' WHERE id = '" + itemID + "' LIMIT 1");
            }
        }

        /// <summary>
        /// Rolls a dice. An immediate message with just the id is broadcast, followed by the full
        /// result sent with 2000 as the second argument.
        /// </summary>
        private void THROW_DICE()
        {
            if (mUser.Room == null) return;
            if (mUser.roomUser == null) return;
            if (mUser._inPublicroom) return;

            int itemID = Convert.ToInt32(mRequest.Content);

            if (!mUser.Room.floorItemManager.containsItem(itemID)) return;

            floorItem Dice = mUser.Room.floorItemManager.getItem(itemID);

            string diceType = Dice.Sprite;

            if (diceType != "edice" && diceType != "edicehc") return;

            if ((Math.Abs(mUser.roomUser.X - Dice.X) > 1 || Math.Abs(mUser.roomUser.Y - Dice.Y) > 1)) return;

            FuseBuilder response = new FuseBuilder(90);
            response.Append(itemID);
            // The same builder is reused. The second message therefore repeats the id already
            // appended, so the appends below must follow this send.
            mUser.Room.SendMessage(response);

            // A new Random is seeded from the current millisecond (0 to 999). Next(1, 7) has an
            // exclusive upper bound and gives 1 to 6.
            int diceResult = new Random(DateTime.Now.Millisecond).Next(1, 7);

            response.Append(' ');
            response.Append(itemID * 38);
            response.Append(diceResult);

            mUser.Room.SendMessage(response, 2000);

            // The in-memory value and the database are updated after both broadcasts.
            Dice.Var = diceResult.ToString();

            using (DatabaseClient commitChanges = Eucalypt.dbManager.GetClient())
            {
                commitChanges.ExecuteQuery("UPDATE furniture SET var = '" + diceResult + "' WHERE id = '" + itemID + "' LIMIT 1");
            }
        }

        /// <summary>
        /// Spins a wheel wall item for a user with rights. A "-1" state is broadcast at once, then
        /// the result is broadcast with 4250 as the second argument and saved.
        /// </summary>
        private void GET_ALIAS_LIST()
        {
            if (!mUser._hasRights) return;

            if (mUser.Room == null) return;
            if (mUser.roomUser == null) return;
            if (mUser._inPublicroom) return;

            int itemID = mRequest.PopWiredInt();

            if (!mUser.Room.wallItemManager.containsItem(itemID))
                return;

            wallItem Wheel = mUser.Room.wallItemManager.getItem(itemID);

            if (Wheel.Sprite != "habbowheel") return;

            FuseBuilder response = new FuseBuilder(85);
            response.AppendString(itemID, 9);
            response.AppendString("habbowheel", 9);
            response.Append(' ');
            response.AppendString(Wheel.wallPosition, 9);
            response.Append("-1");

            mUser.Room.SendMessage(response);

            // Next(0, 10) gives 0 to 9. Unlike the dice handlers, the in-memory Var of the wheel
            // is not updated here.
            int SpinResult = new Random(DateTime.Now.Millisecond).Next(0, 10);

            // The builder is re-initialised before the second message, so it does not carry the
            // first message's fields.
            response.Initalize(85);
            response.AppendString(itemID, 9);
            response.AppendString("habbowheel", 9);
            response.Append(' ');
            response.AppendString(Wheel.wallPosition, 9);
            response.Append(SpinResult);

            mUser.Room.SendMessage(response, 4250);

            using (DatabaseClient commitChanges = Eucalypt.dbManager.GetClient())
            {
                commitChanges.ExecuteQuery("UPDATE furniture SET var = '" + SpinResult + "' WHERE id = '" + itemID + "' LIMIT 1");
            }
        }
        /// <summary>
        /// Cycles a val_randomizer floor item. A fixed placeholder state is broadcast first, then
        /// the result 1 to 4 from Next(1, 5) is broadcast with 5000 as the second argument and
        /// stored.
        /// </summary>
        private void SET_RANDOM_STATE()
        {
            if (mUser.Room == null) return;
            if (mUser.roomUser == null) return;
            if (mUser._inPublicroom) return;
            int itemID = mRequest.PopWiredInt();
            if (!mUser.Room.floorItemManager.containsItem(itemID))
                return;
            if (mUser.Room.floorItemManager.getItem(itemID).Sprite != "val_randomizer")
                return;
            int result = new Random(DateTime.Now.Millisecond).Next(1, 5);
            FuseBuilder response = new FuseBuilder(88);
            response.AppendString(itemID);
            response.AppendString("123456789");
            mUser.Room.SendMessage(response);
            response.Initalize(88);
            response.AppendString(itemID);
            response.AppendString(result);
            mUser.Room.SendMessage(response, 5000);
            using (DatabaseClient commitChanges = Eucalypt.dbManager.GetClient())
            {
                commitChanges.ExecuteQuery("UPDATE furniture SET var = '" + result + "' WHERE id = '" + itemID + "' LIMIT 1");
            }
        }

        #endregion

        #region The * Hotel
        private void G_IDATA() //This packet gets the information inside of the sticky thingo
        {
            if (mUser.Room == null) return;
            if (mUser.roomUser == null) return;
            if (mUser._inPublicroom) return;

            // The whole content is the id. The wall manager must contain it, but its sprite is not
            // checked here.
            int itemID = Convert.ToInt32(mRequest.Content);

            if (mUser.Room.wallItemManager.containsItem(itemID))
            {
                string Message;
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    Message = dbClient.ReadString("SELECT text FROM furniture_stickies WHERE id = '" + itemID + "'");
                }

                // The reply holds the id, the note's colour from Var, a space and the stored text.
                mResponse.Initalize(48);
                mResponse.AppendString(itemID, 9);
                mResponse.Append(mUser.Room.wallItemManager.getItem(itemID).Var);
                mResponse.Append(' ');
                mResponse.Append(Message);
                SendResponse();
            }
        }

        /// <summary>
        /// Edits a sticky note. The content is "id/colour" followed by the text. The colour is
        /// validated for post.it, the text is limited in length, and the colour and the filtered
        /// text are saved.
        /// </summary>
        private void SETITEMDATA()
        {
            if (!mUser._hasRights) return; //User doesn't have rights.

            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            string content = mRequest.Content;
            // The id is everything before the first "/", so "42/FF9CFFHello" gives 42.
            int itemID = Convert.ToInt32(content.Substring(0, content.IndexOf("/")));

            if (mUser.Room.wallItemManager.containsItem(itemID))
            {
                Holo.Virtual.Rooms.Items.wallItem item = mUser.Room.wallItemManager.getItem(itemID);

                string itemSprite = item.Sprite;
                if (itemSprite != "post.it" && itemSprite != "post.it.vd") return; //Haxors...

                // post.it.vd notes always keep FFFFFF, and only plain post.it notes can change
                // colour.
                string itemVar = "FFFFFF";
                if (itemSprite == "post.it")
                {
                    // The six characters after the id and its slash are the colour. Only these
                    // four values are accepted.
                    itemVar = mRequest.Content.Substring(itemID.ToString().Length + 1, 6);
                    if (itemVar != "FFFF33" && itemVar != "FF9CFF" && itemVar != "9CFF9C" && itemVar != "9CCEFF")
                        return; //Lellelellelellele lellelellelellelolol~
                }

                // The text starts after the id, the slash and six colour characters, whatever the
                // sprite. For "42/FF9CFFHello" that is index 9, giving "Hello".
                string itemData = mRequest.Content.Substring(itemID.ToString().Length + 7);
                // Text of 684 characters or more returns before anything is written or broadcast.
                if (itemData.Length < 684)
                {
                    // The furniture row is only written when the colour actually changed, while
                    // the in-memory Var is always set.
                    if (itemVar != item.Var)
                    {
                        using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        {
                            dbClient.ExecuteQuery("UPDATE furniture SET var = '" + itemVar + "' WHERE id = '" + itemID + "' LIMIT 1");
                        }
                    }
                }
                else
                    return; //Text too long.
                item.Var = itemVar;

                FuseBuilder response = new FuseBuilder(85);
                response.AppendString(itemID, 9);
                response.AppendString(itemSprite, 9);
                response.Append(' ');
                response.AppendString(item.wallPosition, 9);
                response.Append(itemVar);
                mUser.Room.SendMessage(response);

                // "/r" markers in the text become carriage returns after swear filtering, and the
                // text is stored through a parameter.
                itemData = Holo.Managers.stringManager.filterSwearwords(itemData).Replace("/r", Convert.ToChar(13).ToString());
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.AddParamWithValue("var", itemData);
                    dbClient.ExecuteQuery("UPDATE furniture_stickies SET text = @var WHERE id = '" + itemID + "' LIMIT 1");
                }
            }
        }

        /// <summary>
        /// Removes a sticky note from the room for the owner. Only sprites starting with "post.it"
        /// qualify, and its stickies text row is deleted with it.
        /// </summary>
        private void REMOVEITEM()
        {
            if (!mUser._isOwner) return; //You don't own the stickies, so it's not like you can remove them anyway :o

            if (mUser._inPublicroom) return; //Ignore if the user is in a public room.
            if (mUser.Room == null) return; //User isn't in a room, so it should be impossible to request the inventory list.
            if (mUser.roomUser == null) return; //No RoomUser instance.

            int itemID = Convert.ToInt32(mRequest.Content);

            if (mUser.Room.wallItemManager.containsItem(itemID))
            {
                if (!mUser.Room.wallItemManager.getItem(itemID).Sprite.StartsWith("post.it")) return; //Litterally Lel

                mUser.Room.wallItemManager.removeItem(itemID, 0);
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    dbClient.ExecuteQuery("DELETE FROM furniture_stickies WHERE id = '" + itemID + "' LIMIT 1");
                }
            }
        }
        #endregion

        #region TraxMachines
        /// <summary>
        /// Sends the sound machine's song list, to the room owner only. A soundMachineID of 0 or
        /// less means the room has no machine.
        /// </summary>
        private void GET_SONG_LIST()
        {
            if (!mUser._isOwner)
                return;
            if (mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            mResponse.Initalize(322);
            mResponse.Append(Holo.Managers.soundMachineManager.getMachineSongList(mUser.Room.floorItemManager.soundMachineID));
            SendResponse();
        }
        private void GET_PLAY_LIST()
        {
            if (mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            mResponse.Initalize(323);
            // The machine's template decides the source: a trax machine (SoundMachine) gives the
            // sound machine manager's playlist, and otherwise the room's jukebox playlist is used.
            if (Holo.Managers.catalogueManager.getItem(mUser.Room.floorItemManager.getItem(mUser.Room.floorItemManager.soundMachineID).templateID).SoundMachine)
                mResponse.Append(Holo.Managers.soundMachineManager.getMachinePlaylist(mUser.Room.floorItemManager.soundMachineID));
            else
                mResponse.Append(mUser.Room.getJukeboxPlaylist());
            SendResponse();
        }
        private void GET_SONG_INFO()
        {
            if (mUser.Room == null || mUser.Room.floorItemManager.soundMachineID <= 0)
                return;
            // The wired id is passed straight to getSong. Only the presence of a machine in the
            // room is checked.
            int soundSetId = mRequest.PopWiredInt();
            mResponse.Initalize(300);
            mResponse.Append(Holo.Managers.soundMachineManager.getSong(soundSetId));
            SendResponse();
        }
        #endregion
    }
}
