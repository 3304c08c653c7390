/*
 * Tests room behaviour from end to end: entry to public and guest rooms, the door checks, walking
 * and gestures, chat, rights and the pool dive. Each of these runs through clients of the shared
 * server. One test calls IHIPathfinder directly with no server. Some steps read roomManager, the
 * server's in-memory state, next to the database rows, and WaitUntil gives the server's own
 * threads time to unload an empty room.
 */
using System;
using Holo.Managers;
using Holo.Virtual.Rooms.Pathfinding;
using Xunit;
using static Holo.Tests.TestClient;

namespace Holo.Tests
{
    [Collection("server")]
    public class RoomTests
    {
        [Fact]
        public void PublicRoomIsEnteredAndLeft()
        {
            // Room 1 must not be loaded yet, since earlier tests may keep it in memory until it
            // empties.
            ServerFixture.WaitUntil(() => !roomManager.containsRoom(1));
            using (TestClient a = ServerFixture.Login("lobbya"))
            using (TestClient b = ServerFixture.Login("lobbyb"))
            {
                // Public room 1 is entered frame by frame instead of through Enter, so that each
                // step's reply can be compared.
                a.Send(2, "A" + Wired(1));
                Assert.Equal("model_newbie_lobby\u0002" + Wired(1), a.Receive(69));
                a.Send(60);
                Assert.StartsWith("xxxxxxxxxx\rx000000000\r", a.Receive(31));
                a.Send(61);
                a.Send(62);
                Assert.Equal("0 sofa 4 4 0 2\r", a.Receive(30));
                // 62 returns the room's fixed objects on 30 and an empty item list on 32.
                Assert.Equal(Wired(0), a.Receive(32));
                a.Send(63);
                a.Receive(45);
                a.Send(126);
                Assert.Equal("0", a.Receive(208));
                a.Send(64);
                Assert.Contains("n:" + a.Name + "\r", a.Receive(28));
                // a is unit 1, and its first status places it at 0,2 with height 0.
                Assert.StartsWith("1 0,2,0,2,2/", a.Receive(34));
                Assert.Equal(1, ServerFixture.Int("SELECT visitors_now FROM rooms WHERE id = 1"));
                Assert.Equal(1, ServerFixture.Int("SELECT roomid FROM users WHERE id = @0", a.ID));

                b.Enter(1, true);
                Assert.Contains("n:" + b.Name + "\r", a.Receive(28));
                Assert.Equal(2, ServerFixture.Int("SELECT visitors_now FROM rooms WHERE id = 1"));
                b.Send(53);
                // When b leaves with 53, a is told that unit 2 is gone, and b's users.roomid goes
                // back to 0.
                Assert.Equal("2", a.Receive(29));
                Assert.Equal(0, ServerFixture.Int("SELECT roomid FROM users WHERE id = @0", b.ID));
                // a connection reset by the client leaves the room too
                b.Enter(1, true);
                // The reset sends no goodbye, and b still sees unit 1 removed.
                a.Reset();
                Assert.Equal("1", b.Receive(29));
            }
            // Once both clients are disposed, the room must unload and visitors_now must return to
            // 0.
            ServerFixture.WaitUntil(() => !roomManager.containsRoom(1));
            Assert.Equal(0, ServerFixture.Int("SELECT visitors_now FROM rooms WHERE id = 1"));
        }

        [Fact]
        public void GuestRoomChecksPasswordBanAndDoorbell()
        {
            // an owner rings at the door too, unless the rank enters locked rooms
            using (TestClient owner = ServerFixture.Login("owner", 5))
            using (TestClient guest = ServerFixture.Login("guest"))
            {
                // The owner waits in another room, so at first the doorbell room below has nobody
                // inside to answer.
                int open = ServerFixture.NewRoom(owner.Name);
                owner.Enter(open);

                int locked = ServerFixture.NewRoom(owner.Name, 2, "secret");
                guest.Send(2, "@" + Wired(locked));
                guest.Receive(19);
                guest.Send(57, "/wrong");
                Assert.Equal("Incorrect flat password", guest.Receive(33));
                guest.Send(59);
                // A wrong password is answered on 33, and the 59 that follows gets no model reply.
                Assert.Null(guest.TryReceive(69, 800));
                guest.Send(57, "/secret");
                guest.Receive(41);
                // a ban holds for password rooms too
                ServerFixture.Exec("INSERT INTO room_bans(roomid,userid,ban_expire) VALUES (@0,@1,NOW() + INTERVAL 1 HOUR)", locked, guest.ID);
                guest.Send(2, "@" + Wired(locked));
                guest.Receive(19);
                guest.Send(57, "/secret");
                // While the ban lasts, even the right password ends in 224 with 4.
                Assert.Equal(Wired(4), guest.Receive(224));

                ServerFixture.Exec("INSERT INTO room_bans(roomid,userid,ban_expire) VALUES (@0,@1,NOW() + INTERVAL 1 HOUR)", open, guest.ID);
                guest.Send(2, "@" + Wired(open));
                guest.Receive(19);
                guest.Send(57);
                Assert.Equal(Wired(4), guest.Receive(224));
                ServerFixture.Exec("DELETE FROM room_bans WHERE roomid = @0", open);

                int bell = ServerFixture.NewRoom(owner.Name, 1);
                guest.Send(2, "@" + Wired(bell));
                guest.Receive(19);
                guest.Send(57);
                guest.Receive(131);
                // With nobody inside to answer, the ring gets one 131 and nothing more.
                Assert.Null(guest.TryReceive(131, 800));
                owner.Enter(bell);
                guest.Send(2, "@" + Wired(bell));
                guest.Receive(19);
                guest.Send(57);
                Assert.Equal("", guest.Receive(91));
                // Now that the owner is inside, the guest gets an empty 91 while waiting, and the
                // owner gets the guest's name.
                Assert.Equal(guest.Name, owner.Receive(91));
                // To open the door, the owner sends the guest's name as Str followed by A; the
                // guest then gets 41 and can finish entering.
                owner.Send(98, Str(guest.Name) + "A");
                guest.Receive(41);
                guest.Send(59);
                Assert.Equal("model_a\u0002" + Wired(bell), guest.Receive(69));
            }
        }

        [Fact]
        public void UnitsWalkAndGesture()
        {
            using (TestClient a = ServerFixture.Login("walker"))
            using (TestClient b = ServerFixture.Login("watcher"))
            {
                int room = ServerFixture.NewRoom(a.Name);
                a.Enter(room);
                b.Enter(room);
                // The goal is sent as two B64 numbers, and b's first status for a holds mv 1,2,0.
                a.Send(75, Encoding.encodeB64(3) + Encoding.encodeB64(4));
                Assert.Contains("/mv 1,2,0/", b.Receive(34));
                string status;
                // Statuses are skipped until unit 1 stands at 3,4, and that status must carry no
                // mv.
                while (!(status = b.Receive(34)).StartsWith("1 3,4,0,")) { }
                Assert.DoesNotContain("mv", status);
                // a blocked tile is no goal
                a.Send(75, Encoding.encodeB64(0) + Encoding.encodeB64(0));
                Assert.Null(b.TryReceive(34, 1200));

                a.Send(79, "3 2");
                Assert.StartsWith("1 3,4,0,0,0/", b.Receive(34));
                a.Send(94);
                Assert.Contains("wave/", b.Receive(34));
                // The fixture sets the wave duration to 1, so a status read within 3 s no longer
                // shows the wave.
                Assert.DoesNotContain("wave", b.Receive(34, 3000));
                a.Send(93);
                Assert.Contains("dance/", b.Receive(34));
                a.Send(80, "5");
                status = b.Receive(34);
                Assert.Contains("carryd 5/", status);
                // Carrying 5 replaces the dance in the same status.
                Assert.DoesNotContain("dance", status);
                a.Send(88, "CarryItem");
                Assert.DoesNotContain("carryd", b.Receive(34));
                a.Send(104, "3");
                Assert.Contains("sign 3/", b.Receive(34));
                a.Send(317);
                Assert.Equal(Wired(1, 1), b.Receive(361));
                a.Send(318);
                // 317 and 318 reach others on 361 as unit 1 followed by 1 and then 0.
                Assert.Equal(Wired(1, 0), b.Receive(361));
                // walking to the door leaves the room
                a.Send(115);
                a.Receive(18);
                Assert.Equal("1", b.Receive(29));
            }
        }

        [Fact]
        public void PathStartsOnTheCheapestRoute()
        {
            // straight steps cost 10, diagonal ones 14: from S the cheapest way to G runs down the right edge
            string[] rows = { "..#.#.#", "#.....S", "#......", ".......", ".....#.", "#.#....", "..##..#", "#....G." };
            // map is indexed [x, y] with 7 columns and 8 rows; # becomes 0 and every other tile 1.
            // The heights and the occupied grid passed below are all zero or false.
            byte[,] map = new byte[7, 8];
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 7; x++)
                    map[x, y] = (byte)(rows[y][x] == '#' ? 0 : 1);
            IHIPathfinder pathfinder = new IHIPathfinder();
            pathfinder.ApplyCollisionMap(map, new float[7, 8]);
            // S is (6,1) and G is (5,7). Going straight down to (6,4), then one diagonal to (5,5)
            // and two straight steps costs 3*10+14+10+10 = 64; the same cost through (6,5) and
            // (5,6) also starts at (6,2). A diagonal first step to (5,2) runs into the # at (5,4),
            // needs two more diagonals and costs 72. Only the first step is returned.
            Assert.Equal(new[] { 6, 2 }, pathfinder.Path(6, 1, 5, 7, new bool[7, 8]));
        }

        [Fact]
        public void ChatIsFilteredAndIgnored()
        {
            using (TestClient a = ServerFixture.Login("talker"))
            using (TestClient b = ServerFixture.Login("listener"))
            using (TestClient admin = ServerFixture.Login("admin", 7))
            {
                ServerFixture.Exec("INSERT IGNORE INTO wordfilter(word) VALUES ('darn')");
                // nobody ignores the room's owner
                int room = ServerFixture.NewRoom("nobody");
                a.Enter(room);
                b.Enter(room);
                a.Send(52, Str("well DARN it"));
                // The filter matches DARN regardless of case and puts bobba in its place; a is
                // unit 1.
                Assert.Equal(Wired(1) + "well bobba it\u0002", b.Receive(24));
                a.Receive(24);
                a.Send(55, Str("hey"));
                Assert.Equal(Wired(1) + "hey\u0002", b.Receive(26));
                b.Send(56, Str(a.Name + " psst"));
                // A whisper names its target before the text; a receives it from unit 2 with the
                // name removed.
                Assert.Equal(Wired(2) + "psst\u0002", a.Receive(25));
                // ':' and no command is chat
                a.Send(52, Str(":) nice room"));
                Assert.Equal(Wired(1) + ":) nice room\u0002", b.Receive(24));

                b.Send(319, Str(a.Name));
                Assert.Equal(Wired(1), b.Receive(419));
                b.Send(321);
                Assert.Equal(Wired(1) + a.Name + "\u0002", b.Receive(420));
                a.Send(52, Str("anyone?"));
                a.Receive(24);
                // While b ignores a, a still gets its own chat back, but b gets none.
                Assert.Null(b.TryReceive(24, 800));
                b.Send(322, Str(a.Name));
                Assert.Equal(Wired(3), b.Receive(419));
                // After 322 answers 3, no ignore row remains for b.
                Assert.Equal(0, ServerFixture.Int("SELECT COUNT(*) FROM users_ignores WHERE userid = @0", b.ID));

                // :ha is a hotel alert for administrators only
                a.Send(52, Str(":ha party"));
                Assert.Equal("You don't have rights to this command!", a.Receive(139));
                // The refused command reaches b neither as an alert nor as anything else on 139.
                Assert.Null(b.TryReceive(139, 800));
                admin.Enter(room);
                admin.Send(52, Str(":ha"));
                admin.Sync();
                // An empty :ha sends no alert, and Sync makes sure it was handled before the
                // check.
                Assert.Null(b.TryReceive(139, 500));
                admin.Send(52, Str(":ha party"));
                Assert.Equal("Message from the hotel management:\rparty\r - " + admin.Name, b.Receive(139));
                // The command is not repeated to the room as chat.
                Assert.Null(b.TryReceive(24, 500));
            }
        }

        [Fact]
        public void OwnerGivesRightsKicksAndBans()
        {
            using (TestClient owner = ServerFixture.Login("rightsowner"))
            using (TestClient guest = ServerFixture.Login("rightsguest"))
            {
                int room = ServerFixture.NewRoom(owner.Name);
                owner.Enter(room);
                guest.Enter(room);
                guest.Send(95, owner.Name);
                owner.Send(96, guest.Name);
                guest.Receive(42);
                // The owner's view of the guest's status now carries flatctrl, and the right is
                // kept as a room_rights row.
                Assert.Contains("flatctrl", owner.Receive(34));
                Assert.Equal(1, ServerFixture.Int("SELECT COUNT(*) FROM room_rights WHERE roomid = @0 AND userid = @1", room, guest.ID));
                owner.Send(97, guest.Name);
                guest.Receive(43);
                Assert.Equal(0, ServerFixture.Int("SELECT COUNT(*) FROM room_rights WHERE roomid = @0", room));

                owner.Send(95, guest.Name);
                guest.Receive(18);
                // The owner's 95 puts the guest out: the guest gets 18, and the room sees unit 2
                // leave.
                Assert.Equal("2", owner.Receive(29));
                guest.Enter(room);
                owner.Send(320, guest.Name);
                guest.Receive(18);
                guest.Send(2, "@" + Wired(room));
                guest.Receive(19);
                guest.Send(57);
                // 320 also puts the guest out, and a new try at the door then gets 224 with 4, the
                // same reply a ban row gives.
                Assert.Equal(Wired(4), guest.Receive(224));
            }
        }

        [Fact]
        public void PoolDiveIsVotedAndSplashes()
        {
            using (TestClient diver = ServerFixture.Login("diver"))
            using (TestClient judge = ServerFixture.Login("judge"))
            {
                ServerFixture.Exec("UPDATE users SET groupid = 9 WHERE id = @0", judge.ID);
                // The judge joins group 9, whose badge J09 the 230 reply returns.
                ServerFixture.Exec("INSERT INTO groups_details(id,name,badge) VALUES (9,'Judges','J09')");
                diver.Enter(2, true);
                judge.Enter(2, true);
                diver.Send(116, "ch=s01/66,66,66");
                // The 116 figure change reaches others as a p: line on 28.
                Assert.Contains("p:ch=s01/66,66,66\r", judge.Receive(28));
                judge.Send(230);
                Assert.Equal(Wired(1, 9) + "J09\u0002", judge.Receive(309));

                diver.Send(75, Encoding.encodeB64(26) + Encoding.encodeB64(3));
                // Walking to 26,3 gives the judge a camera message on 71, and the longer timeout
                // covers the walk.
                Assert.Equal("cam1 targetcamera 1", judge.Receive(71, 15000));
                judge.Send(104, "7");
                judge.Sync();
                diver.Send(106, "jump!");
                // The diver's 106 text reaches others on 74, after a 1 and a carriage return.
                Assert.Equal("1\rjump!", judge.Receive(74));
                diver.Send(107, "12,10");
                Assert.Equal("door open", judge.Receive(71));
                Assert.Equal("BIGSPLASH position 12,10", judge.Receive(71));
                Assert.Equal("cam1 targetcamera 1", judge.Receive(71));
                // Diving at 12,10 sends, in this order, door open, the splash at that spot, the
                // camera and the score prompt with the diver's name.
                Assert.Equal("cam1 showtext " + diver.Name + "'s score:/10", judge.Receive(71));

                judge.Send(112, "2");
                judge.Sync();
                // After Sync, roomManager shows the judge's 112 with 2 counted once at index 1 of
                // InfobusPoll_answers.
                Assert.Equal(1, roomManager.getRoom(2).InfobusPoll_answers[1]);
            }
        }
    }
}
