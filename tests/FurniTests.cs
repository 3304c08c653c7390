/*
 * Drives a running server through TestClient connections and checks both the messages other
 * clients receive and the rows left in the database. It covers catalogue purchases, placing and
 * moving items, item states, stickies, presents, credit items, teleporters and the room dimmer.
 * Each test logs in fresh users and gets items either by buying them with the Purchase string or
 * by inserting them through ServerFixture.Give. It then sends numbered requests and reads the
 * replies. The "server" collection makes xUnit run these tests one after another with the other
 * tests of that collection, never in parallel with them.
 */
using System;
using Xunit;
using static Holo.Tests.TestClient;

namespace Holo.Tests
{
    [Collection("server")]
    public class FurniTests
    {
        /// <summary>
        /// Builds the purchase body as carriage-return separated fields: a literal x, the page,
        /// another x, the item code, the item's value, then a gift flag. For example Purchase(1,
        /// "a1") gives "x\r1\rx\ra1\r\r0\r\r". With giftTo "bob" the tail becomes "1\rbob\renjoy",
        /// so every gift made here carries the note "enjoy".
        /// </summary>
        private static string Purchase(int page, string code, string value = "", string giftTo = null)
        {
            return "x\r" + page + "\rx\r" + code + "\r" + value + "\r" + (giftTo == null ? "0\r\r" : "1\r" + giftTo + "\renjoy");
        }

        [Fact]
        public void CatalogueSellsItemsGiftsDealsTrophiesAndWallpaper()
        {
            using (TestClient buyer = ServerFixture.Login("buyer", 1, 32))
            using (TestClient friend = ServerFixture.Login("receiver"))
            {
                buyer.Send(101);
                Assert.Equal("1\tFrontpage\r2\tSpecials\r", buyer.Receive(126));
                buyer.Send(102, "production/1/en");
                Assert.Contains("p:a1\tChair\t3\t\ts\tchair_polyfon\t\t1,1\t0,0,0\r", buyer.Receive(127));
                buyer.Send(102, "production/3/en");
                // A null from TryReceive within the 800 ms wait is how this test shows that page 3
                // was not served.
                Assert.Null(buyer.TryReceive(127, 800));

                buyer.Send(100, Purchase(1, "a1"));
                // The strings read back on message 6 fall with each purchase, 29, 26, 18, 12, 10,
                // 8. The last equals the users.credits value read at the end, so each one is the
                // balance after that purchase.
                Assert.Equal("29", buyer.Receive(6));
                buyer.Sync();
                // roomid 0 marks an item held in the hand rather than placed in a room; later
                // checks on picked-up or rejected items rely on the same value.
                Assert.Equal(1, ServerFixture.Int("SELECT COUNT(*) FROM furniture WHERE ownerid = @0 AND tid = 1 AND roomid = 0", buyer.ID));

                buyer.Send(100, Purchase(1, "a1", "", friend.Name));
                Assert.Equal("26", buyer.Receive(6));
                buyer.Sync();
                // The present arrives as a tid 8 item owned by the receiver, whose var is the gift
                // note with a leading '!'. Here that is '!enjoy' from Purchase.
                int present = ServerFixture.Int("SELECT id FROM furniture WHERE ownerid = @0 AND tid = 8 AND var = '!enjoy'", friend.ID);
                // The bought chair is linked through furniture_presents and held at roomid -1
                // until the present is opened; multiplying by -1 turns that into the expected 1.
                Assert.Equal(1, ServerFixture.Int("SELECT roomid FROM furniture WHERE id = (SELECT itemid FROM furniture_presents WHERE id = @0)", present) * -1);

                buyer.Send(100, Purchase(1, "deal1"));
                Assert.Equal("18", buyer.Receive(6));
                buyer.Sync();
                // One chair bought earlier plus two from deal1 make 3 tid 1 items, alongside one
                // tid 2 item. The gift chair belongs to the receiver and is not counted. The deal
                // cost 26 - 18 = 8.
                Assert.Equal(3, ServerFixture.Int("SELECT COUNT(*) FROM furniture WHERE ownerid = @0 AND tid = 1", buyer.ID));
                Assert.Equal(1, ServerFixture.Int("SELECT COUNT(*) FROM furniture WHERE ownerid = @0 AND tid = 2", buyer.ID));

                // a gift keeps its item's own setup
                buyer.Send(100, Purchase(2, "b9", "Winner", friend.Name));
                Assert.Equal("12", buyer.Receive(6));
                buyer.Sync();
                // The gift stores the buyer's name, today's date as dd-MM-yyyy and the value text,
                // tab separated, on the wrapped item. The innermost query takes the receiver's
                // newest present and follows furniture_presents to that item.
                Assert.Equal(buyer.Name + "\t" + DateTime.Today.ToString("dd-MM-yyyy") + "\tWinner", ServerFixture.Scalar("SELECT var FROM furniture WHERE id = (SELECT itemid FROM furniture_presents WHERE id = (SELECT MAX(id) FROM furniture WHERE ownerid = @0 AND tid = 8))", friend.ID));

                buyer.Send(100, Purchase(1, "wallpaper", "201"));
                Assert.Equal("10", buyer.Receive(6));
                buyer.Sync();
                // The value field becomes var on the bought item. The wallpaper keeps "201" and
                // the landscape keeps the decimal string "1.5" unchanged.
                Assert.Equal("201", ServerFixture.Scalar("SELECT var FROM furniture WHERE ownerid = @0 AND tid = 4", buyer.ID));
                buyer.Send(100, Purchase(1, "landscape", "1.5"));
                Assert.Equal("8", buyer.Receive(6));
                buyer.Sync();
                Assert.Equal("1.5", ServerFixture.Scalar("SELECT var FROM furniture WHERE ownerid = @0 AND tid = 6", buyer.ID));

                // None of these three requests costs credits. A gift to a missing user answers 76
                // with that name, and page 99 answers nothing the test waits for. b17 on page 2
                // answers 68, so the balance stays at the 8 left after the landscape.
                buyer.Send(100, Purchase(1, "a1", "", "nobody"));
                Assert.Equal("nobody", buyer.Receive(76));
                buyer.Send(100, Purchase(99, "a1"));
                buyer.Sync();
                buyer.Send(100, Purchase(2, "b17"));
                buyer.Receive(68);
                Assert.Equal(8, ServerFixture.Int("SELECT credits FROM users WHERE id = @0", buyer.ID));
            }
        }

        [Fact]
        public void ItemsArePlacedMovedAndTakenBack()
        {
            using (TestClient owner = ServerFixture.Login("placer"))
            using (TestClient guest = ServerFixture.Login("looker"))
            {
                int room = ServerFixture.NewRoom(owner.Name);
                int chair = ServerFixture.Give(owner.ID, 1);
                int table = ServerFixture.Give(owner.ID, 2);
                owner.Send(100, Purchase(1, "a7"));
                owner.Receive(6);
                owner.Sync();
                // The pad id is read back with MAX(id) because the purchase reply carries only the
                // balance.
                int pad = ServerFixture.Int("SELECT MAX(id) FROM furniture WHERE ownerid = @0 AND tid = 7", owner.ID);
                int wallpaper = ServerFixture.Give(owner.ID, 4, "201"), second = ServerFixture.Give(owner.ID, 2);
                owner.Enter(room);
                guest.Enter(room);
                owner.Send(65, "new");
                string hand = owner.Receive(140);
                Assert.StartsWith("SI\u001e" + chair + "\u001e0\u001eS\u001e" + chair + "\u001echair_polyfon\u001e1\u001e1\u001e\u001e/", hand);
                // The hand holds five items here: chair, table, pad, wallpaper and second. That
                // makes the 5 the hand list ends with.
                Assert.EndsWith("\r5", hand);

                // Placement bodies are "id x y rotation". The 93 broadcast repeats x and y, then
                // the footprint, then the rotation. The footprint is 1,1 for the chair and 2,2 for
                // the table on its later move.
                owner.Send(90, chair + " 3 3 2");
                Assert.StartsWith(chair + "\u0002chair_polyfon\u0002" + Wired(3, 3, 1, 1, 2), guest.Receive(93));
                // The table at 5,3 with a 2 by 2 footprint covers x 5..6 and y 3..4, which the
                // walk to 5,3 below runs into.
                owner.Send(90, table + " 5 3 0");
                guest.Receive(93);
                Assert.Equal(room, ServerFixture.Int("SELECT roomid FROM furniture WHERE id = @0 AND x = 3 AND y = 3", chair));
                // the chair is a seat, the table blocks its tiles
                guest.Send(75, Encoding.encodeB64(3) + Encoding.encodeB64(3));
                string status;
                // Status lines on 34 begin with the room unit number, here 2 for the guest who
                // entered second, then x,y. The loop skips earlier steps until the guest stands on
                // 3,3, where the chair adds "sit 1".
                while (!(status = owner.Receive(34)).StartsWith("2 3,3,")) { }
                Assert.Contains("sit 1", status);
                guest.Send(75, Encoding.encodeB64(5) + Encoding.encodeB64(3));
                // No status within 1200 ms means the guest never moved, because 5,3 lies under the
                // table.
                Assert.Null(owner.TryReceive(34, 1200));

                // the table's own tiles don't stand in its way
                owner.Send(73, table + " 5 4 2");
                // Moving to 5,4 overlaps the table's old tiles at y 4 and is still accepted; the
                // stored y of 4 shows the move was saved.
                Assert.StartsWith(table + "\u0002table_polyfon_small\u0002" + Wired(5, 4, 2, 2, 2), guest.Receive(95));
                Assert.Equal(4, ServerFixture.Int("SELECT y FROM furniture WHERE id = @0", table));
                // every tile an item covers must be free floor
                owner.Send(90, second + " 4 4 0");
                Assert.Null(guest.TryReceive(93, 800));
                owner.Send(73, chair + " 6 5 0");
                Assert.Null(guest.TryReceive(95, 800));
                Assert.Equal(0, ServerFixture.Int("SELECT roomid FROM furniture WHERE id = @0", second));

                // Placing the pad on the wall broadcasts a post.it item with colour FFFF33. The
                // pad itself remains with var now 19, and no second 83 follows.
                owner.Send(90, pad + " :w=3,2 l=10,31 r");
                string sticky = guest.Receive(83);
                Assert.EndsWith("\tpost.it\t :w=3,2 l=10,31 r\tFFFF33", sticky);
                Assert.Equal("19", ServerFixture.Scalar("SELECT var FROM furniture WHERE id = @0", pad));
                Assert.Null(guest.TryReceive(83, 800));

                // Picking up broadcasts 94 with the id, returns the item to roomid 0 and sends the
                // owner a fresh hand list on 140, which is read here.
                owner.Send(67, "new stuff " + table);
                Assert.Equal(table.ToString(), guest.Receive(94));
                Assert.Equal(0, ServerFixture.Int("SELECT roomid FROM furniture WHERE id = @0", table));
                owner.Receive(140);

                // an item that isn't in the hand is no wallpaper
                owner.Send(66, "wallpaper/" + chair);
                owner.Send(66, "wallpaper/" + wallpaper);
                // The guest's first 46 is the wallpaper one, showing that the chair request
                // changed nothing. Applying a wallpaper writes its value to rooms.wallpaper and
                // deletes the item row.
                Assert.Equal("wallpaper/201", guest.Receive(46));
                owner.Sync();
                Assert.Equal(201, ServerFixture.Int("SELECT wallpaper FROM rooms WHERE id = @0", room));
                Assert.Equal(0, ServerFixture.Int("SELECT COUNT(*) FROM furniture WHERE id = @0", wallpaper));
            }
        }

        [Fact]
        public void ItemStatesDiceWheelAndRandomizer()
        {
            using (TestClient owner = ServerFixture.Login("gamer"))
            using (TestClient guest = ServerFixture.Login("player"))
            {
                int room = ServerFixture.NewRoom(owner.Name);
                int chair = ServerFixture.Give(owner.ID, 1), dice = ServerFixture.Give(owner.ID, 11), wheel = ServerFixture.Give(owner.ID, 12), randomizer = ServerFixture.Give(owner.ID, 13);
                owner.Enter(room);
                guest.Enter(room);
                owner.Send(90, chair + " 4 4 0");
                owner.Send(90, dice + " 1 3 0");
                owner.Send(90, wheel + " :w=2,1 l=5,20 l");
                owner.Send(90, randomizer + " 5 5 0");
                owner.Sync();

                // The guest's state change is dropped, so the first 88 the guest receives carries
                // the owner's state 2.
                guest.Send(74, Str(chair.ToString()) + Str("1"));
                owner.Send(74, Str(chair.ToString()) + Str("2"));
                Assert.Equal(chair + "\u00022\u0002", guest.Receive(88));
                owner.Send(214, Str(wheel.ToString()) + Wired(1));
                Assert.Equal(wheel + "\thabbowheel\t :w=2,1 l=5,20 l\t1", guest.Receive(85));

                // Rolling announces the dice id at once. Within 4 seconds it then sends the id
                // followed by id * 38 with the rolled digit appended, for dice 100 and a roll of 4
                // "100 38004". That digit is saved as var.
                owner.Send(76, dice.ToString());
                Assert.Equal(dice.ToString(), guest.Receive(90));
                string thrown = guest.Receive(90, 4000);
                Assert.Matches("^" + dice + " " + dice * 38 + "[1-6]$", thrown);
                Assert.Equal(thrown.Substring(thrown.Length - 1), ServerFixture.Scalar("SELECT var FROM furniture WHERE id = @0", dice));
                // Closing the dice sends the same pair without a digit.
                owner.Send(77, dice.ToString());
                Assert.Equal(dice + " " + dice * 38, guest.Receive(90));

                // Switching the wheel broadcasts state -1, and the randomizer shows 123456789.
                // Afterwards the stored results lie in 0..9 for the wheel and 1..4 for the
                // randomizer.
                owner.Send(215, Wired(wheel));
                Assert.Equal(wheel + "\thabbowheel\t :w=2,1 l=5,20 l\t-1", guest.Receive(85));
                owner.Send(314, Wired(randomizer));
                Assert.Equal(randomizer + "\u0002123456789\u0002", guest.Receive(88));
                owner.Sync();
                Assert.InRange(ServerFixture.Int("SELECT var FROM furniture WHERE id = @0", wheel), 0, 9);
                Assert.InRange(ServerFixture.Int("SELECT var FROM furniture WHERE id = @0", randomizer), 1, 4);
            }
        }

        [Fact]
        public void StickiesPresentsAndCreditFurni()
        {
            using (TestClient owner = ServerFixture.Login("sticker", 1, 10))
            using (TestClient guest = ServerFixture.Login("reader"))
            {
                int room = ServerFixture.NewRoom(owner.Name);
                // The pad starts with var 1 and the present's note is "!for you". The chair inside
                // is set to roomid -1 and linked to the present by a hand-written
                // furniture_presents row.
                int pad = ServerFixture.Give(owner.ID, 7, "1"), present = ServerFixture.Give(owner.ID, 8, "!for you"), gold = ServerFixture.Give(owner.ID, 15);
                int inside = ServerFixture.Give(owner.ID, 1);
                ServerFixture.Exec("UPDATE furniture SET roomid = -1 WHERE id = @0", inside);
                ServerFixture.Exec("INSERT INTO furniture_presents(id,itemid) VALUES (@0,@1)", present, inside);
                owner.Enter(room);
                guest.Enter(room);

                // With var 1 the pad row is deleted once its sticky is placed. The new sticky's id
                // is the first tab field of the 83 broadcast.
                owner.Send(90, pad + " :w=1,1 l=2,2 r");
                int sticky = int.Parse(guest.Receive(83).Split('\t')[0]);
                Assert.Equal(0, ServerFixture.Int("SELECT COUNT(*) FROM furniture WHERE id = @0", pad));
                // The edit body is id, a slash, six hex digits of colour, then the text. Reading
                // it back on 48 returns the colour, a space and the text.
                owner.Send(84, sticky + "/9CCEFFBuy milk");
                Assert.EndsWith("\t9CCEFF", guest.Receive(85));
                owner.Sync();
                guest.Send(83, sticky.ToString());
                Assert.Equal(sticky + "\t9CCEFF Buy milk", guest.Receive(48));
                // Deleting broadcasts 84 and removes the furniture_stickies row.
                owner.Send(85, sticky.ToString());
                Assert.Equal(sticky.ToString(), guest.Receive(84));
                Assert.Equal(0, ServerFixture.Int("SELECT COUNT(*) FROM furniture_stickies WHERE id = @0", sticky));

                owner.Send(90, present + " 3 3 0");
                owner.Send(90, gold + " 4 4 0");
                // Opening the present sends the owner 129 with the inside item's sprite twice, its
                // 1,1 footprint and 0,0,0. It also removes the present from the room on 94 and
                // puts the chair in the hand at roomid 0.
                owner.Send(78, present.ToString());
                Assert.Equal("chair_polyfon\rchair_polyfon\r1\u001e1\u001e0,0,0", owner.Receive(129));
                Assert.Equal(present.ToString(), guest.Receive(94));
                Assert.Equal(0, ServerFixture.Int("SELECT roomid FROM furniture WHERE id = @0", inside));
                // Cashing the credit item answers 6 with the new balance 15, writes that to
                // users.credits and deletes the item.
                owner.Send(183, Wired(gold));
                Assert.Equal("15", owner.Receive(6));
                owner.Sync();
                Assert.Equal(15, ServerFixture.Int("SELECT credits FROM users WHERE id = @0", owner.ID));
                Assert.Equal(0, ServerFixture.Int("SELECT COUNT(*) FROM furniture WHERE id = @0", gold));
            }
        }

        [Fact]
        public void TeleportersLeadInsideTheRoomAndToAnother()
        {
            using (TestClient owner = ServerFixture.Login("teleporter", 1, 20))
            using (TestClient guest = ServerFixture.Login("teleguest"))
            {
                // Buying b10 gives two tid 10 items whose teleportid columns point at each other;
                // the lower id is taken as first.
                owner.Send(100, Purchase(2, "b10"));
                owner.Receive(6);
                owner.Sync();
                int first = ServerFixture.Int("SELECT MIN(id) FROM furniture WHERE ownerid = @0 AND tid = 10", owner.ID);
                int second = ServerFixture.Int("SELECT teleportid FROM furniture WHERE id = @0", first);
                Assert.Equal(first, ServerFixture.Int("SELECT teleportid FROM furniture WHERE id = @0", second));

                int room = ServerFixture.NewRoom(owner.Name), other = ServerFixture.NewRoom(owner.Name, 1);
                owner.Enter(room);
                guest.Enter(room);
                owner.Send(90, first + " 2 2 0");
                owner.Send(90, second + " 5 5 0");
                // After 81 the loop waits until the guest sees unit 1, the owner, on 2,2. Then 28
                // lands the owner on the partner at 5,5 within 3 seconds.
                owner.Send(81, first.ToString());
                while (!guest.Receive(34).StartsWith("1 2,2,")) { }
                owner.Send(28, first.ToString());
                Assert.StartsWith("1 5,5,", guest.Receive(34, 3000));

                owner.Send(67, "new stuff " + second);
                owner.Sync();
                // The partner is picked up, then moved by SQL into the other room at 3,4, so the
                // second use leads out of this room.
                ServerFixture.Exec("UPDATE furniture SET roomid = @0, x = 3, y = 4 WHERE id = @1", other, second);
                owner.Send(75, Encoding.encodeB64(2) + Encoding.encodeB64(3));
                owner.Send(81, first.ToString());
                while (!guest.Receive(34).StartsWith("1 2,2,")) { }
                owner.Send(28, first.ToString());
                // The owner now gets 62 as "teleporterId/roomId" instead of a new position. The
                // requests that follow end with the owner standing on the partner's tile 3,4.
                Assert.Equal(second + "/" + other, owner.Receive(62, 3000));
                // the doorbell of the other room is passed by teleporter
                owner.Send(54);
                owner.Receive(19);
                Assert.Equal("1", guest.Receive(29));
                owner.Send(57);
                owner.Receive(41);
                owner.Send(59);
                owner.Send(60);
                owner.Send(64);
                Assert.StartsWith("1 3,4,", owner.Receive(34));
            }
        }

        [Fact]
        public void RoomDimmerKeepsPresets()
        {
            using (TestClient owner = ServerFixture.Login("dimmer", 1, 10))
            using (TestClient guest = ServerFixture.Login("dimguest"))
            {
                owner.Send(100, Purchase(2, "b14"));
                owner.Receive(6);
                owner.Sync();
                int dimmer = ServerFixture.Int("SELECT MAX(id) FROM furniture WHERE ownerid = @0 AND tid = 14", owner.ID);
                int room = ServerFixture.NewRoom(owner.Name);
                owner.Enter(room);
                guest.Enter(room);
                owner.Send(90, dimmer + " :w=3,3 l=4,4 r");
                guest.Receive(83);
                owner.Send(341);
                // The owner's 341 gets 365 with three presets, each at first "#000000" with 255.
                // The guest, with no rights, gets nothing.
                Assert.Equal(Wired(3, 1, 1, 1) + "#000000\u0002" + Wired(255, 2, 1) + "#000000\u0002" + Wired(255, 3, 1) + "#000000\u0002" + Wired(255), owner.Receive(365));
                guest.Send(341);
                Assert.Null(guest.TryReceive(365, 800));
                // 342 saves preset 2 as 1, #74F5F5, 200, and the state then reads
                // "2,2,1,#74F5F5,200". Each 343 toggles its first field between 2 and 1, while
                // preset_2 keeps "1,#74F5F5,200".
                owner.Send(342, Wired(2, 1) + Str("#74F5F5") + Wired(200));
                Assert.EndsWith("\t2,2,1,#74F5F5,200", guest.Receive(85));
                owner.Send(343);
                Assert.EndsWith("\t1,2,1,#74F5F5,200", guest.Receive(85));
                owner.Send(343);
                Assert.EndsWith("\t2,2,1,#74F5F5,200", guest.Receive(85));
                Assert.Equal("1,#74F5F5,200", ServerFixture.Scalar("SELECT preset_2 FROM furniture_moodlight WHERE id = @0", dimmer));
                // Picking up also sets roomid to 0 in furniture_moodlight, which holds a row under
                // the dimmer's id.
                owner.Send(67, "new stuff " + dimmer);
                guest.Receive(84);
                Assert.Equal(0, ServerFixture.Int("SELECT roomid FROM furniture_moodlight WHERE id = @0", dimmer));
            }
        }
    }
}
