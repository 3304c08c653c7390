/*
 * Drives the navigator, room creation and room events from end to end. Each test logs real clients
 * into the server that the fixture started and seeds rows through ServerFixture.Exec. It then
 * sends frames by header and compares the replies, built with Wired and Str, with what was seeded.
 * Receive skips frames with other headers, so each check waits only for the reply it names. Where
 * a send has an effect only on the server, Sync or a database query follows it.
 */
using System;
using Xunit;
using static Holo.Tests.TestClient;

namespace Holo.Tests
{
    /// <summary>
    /// The collection shares one server and one database across all classes in it, so rows from
    /// other tests stay; fresh names from NewName and MAX(id) lookups keep each test on its own
    /// rows.
    /// </summary>
    [Collection("server")]
    public class NavigatorTests
    {
        [Fact]
        public void NavigatorListsRooms()
        {
            using (TestClient a = ServerFixture.Login("navigator"))
            using (TestClient b = ServerFixture.Login("navfriend"))
            using (TestClient c = ServerFixture.Login("navfriend"))
            {
                // The pairs are (a,b) and (c,a): a friendship counts from either column, so b and
                // c are both friends of a, while b and c are not friends of each other.
                ServerFixture.Exec("INSERT INTO messenger_friendships(userid,friendid) VALUES (@0,@1),(@2,@0)", a.ID, b.ID, c.ID);
                // a sends 12 and waits for its 12 reply before any room list; b never does this,
                // and the check near the end of the test relies on it.
                a.Send(12);
                a.Receive(12);
                // own and empty belong to a and show in a's room list; trading belongs to b, so it
                // reaches a only through favourites.
                int own = ServerFixture.NewRoom(a.Name), empty = ServerFixture.NewRoom(a.Name), trading = ServerFixture.NewRoom(b.Name);
                string ownName = (string)ServerFixture.Scalar("SELECT name FROM rooms WHERE id = @0", own);
                ServerFixture.Exec("UPDATE rooms SET category = 4 WHERE id = @0", own);
                // The 151 reply below names category 3 Trading and category 4 Chill, so own and
                // trading differ in the category that the favourites show.
                ServerFixture.Exec("UPDATE rooms SET category = 3 WHERE id = @0", trading);
                // entry counts vote rows rather than summing them, which gives the same 2 here
                // because each vote is 1.
                ServerFixture.Exec("INSERT INTO room_votes(roomid,userid,vote) VALUES (@0,@1,1),(@0,@2,1)", own, b.ID, c.ID);
                b.Enter(own);
                // With b and c inside, own holds two users who are both friends of a, while a
                // stays outside.
                c.Enter(own);
                // each entry: its friends inside, counted afresh, and the trading flag
                Func<int, int, string> entry = (id, inside) => Wired(id, 1) + ServerFixture.Scalar("SELECT name FROM rooms WHERE id = @0", id) + "\u0002" + a.Name + "\u0002" + Wired(0, inside, 25) + "\u0002"
                    + Wired(inside, 0, ServerFixture.Int("SELECT COUNT(*) FROM room_votes WHERE roomid = @0", id), 0, 0, 0);

                a.Send(150);
                string categories = a.Receive(452);
                Assert.Contains("Guest Rooms\u0002", categories);
                // a has rank 1, and the category list it gets leaves Staff out.
                Assert.DoesNotContain("Staff", categories);
                a.Receive(451);
                // a category counts the users in its own rooms, afresh on each call
                a.Send(150);
                a.Receive(451);
                // The stored userscount must equal a live count over users.roomid, so the second
                // 150 is what has to write it.
                Assert.Equal(ServerFixture.Int("SELECT COUNT(*) FROM users WHERE roomid IN (SELECT id FROM rooms WHERE category = 4)"), ServerFixture.Int("SELECT userscount FROM room_categories WHERE id = 4"));
                a.Send(151);
                Assert.Equal(Wired(2, 3) + "Trading\u0002" + Wired(4) + "Chill\u0002", a.Receive(221));
                a.Send(16);
                // After the leading count 2, own follows with 2 friends inside and 2 votes, and
                // empty follows with 0 and 0; trading is b's room and does not appear.
                Assert.Equal(Wired(0, 5) + "\u0002" + Wired(2) + entry(own, 2) + entry(empty, 0), a.Receive(451));
                a.Send(264);
                Assert.StartsWith(Wired(0, 2) + "\u0002", a.Receive(451));
                a.Send(17, ownName);
                // An exact name search answers on 55 with the id, name and owner separated by
                // tabs.
                Assert.StartsWith(own + "\t" + ownName + "\t" + a.Name + "\t", a.Receive(55));

                a.Send(19, Wired(own));
                // A second add of own must not create a second row; the count of 2 below checks
                // this.
                a.Send(19, Wired(own));
                a.Send(19, Wired(trading));
                a.Send(18);
                // the search id goes up after the recommended rooms
                string favourites = a.Receive(451);
                Assert.StartsWith(Wired(1, 6) + "\u0002" + Wired(2, own), favourites);
                // each favourite shows its own trading flag, votes and category
                Assert.Contains(Wired(0, 2) + "IChill\u0002", favourites);
                Assert.Contains(Wired(1, 0) + "ITrading\u0002", favourites);
                Assert.Equal(2, ServerFixture.Int("SELECT COUNT(*) FROM users_favourites WHERE userid = @0", a.ID));
                a.Send(20, Wired(own));
                a.Send(20, Wired(trading));
                a.Send(18);
                // Removing both favourites leaves only the count 0 after the search id.
                Assert.Equal(Wired(1, 6) + "\u0002" + Wired(0), a.Receive(451));
                // without the messenger open nobody counts as a friend
                b.Send(19, Wired(own));
                b.Send(18);
                // In entry, the inside value fills two slots, which agree for a. For b, the 2
                // beside the 25 stays, while the friends figure after it is 0.
                Assert.Contains(a.Name + "\u0002" + Wired(0, 2, 25) + "\u0002" + Wired(0, 0), b.Receive(451));

                int lobby = ServerFixture.NewPublicRoom();
                a.Enter(lobby, true);
                a.Send(154, Wired(lobby));
                // 154 on a public room lists who is inside: a count of 1, then a's name.
                Assert.Equal(Wired(lobby, 1) + a.Name + "\u0002", a.Receive(220));
                a.Send(182);
                Assert.Equal("0", a.Receive(258));
            }
        }

        [Fact]
        public void OwnRoomIsCreatedChangedAndRated()
        {
            using (TestClient owner = ServerFixture.Login("creator"))
            using (TestClient other = ServerFixture.Login("other"))
            {
                // The body is separated by slashes and gives a floor, the room name, the model,
                // the access word and a trailing 1; the word password is stored as state 2.
                owner.Send(29, "/first floor/My room/model_a/password/1");
                string created = owner.Receive(59);
                int room = int.Parse(created.Split('\r')[0]);
                // The reply is the new id and the name joined by a carriage return, so the id is
                // parsed from the first part before the whole reply is compared.
                Assert.Equal(room + "\rMy room", created);
                Assert.Equal(2, ServerFixture.Int("SELECT state FROM rooms WHERE id = @0 AND owner = @1", room, owner.Name));

                owner.Send(24, room + "/Better room/open/0");
                owner.Send(25, "/" + room + "/description=Come in\rpassword=\rallsuperuser=1\rmaxvisitors=30");
                owner.Send(153, Wired(room, 3));
                // other is not the owner, so its rename and category change must be dropped, which
                // the 54 and 222 replies check.
                other.Send(24, room + "/Stolen/open/0");
                other.Send(153, Wired(room, 5));
                // Sync makes sure other's frames have been handled before the owner reads the room
                // back.
                other.Sync();
                owner.Send(21, room.ToString());
                Assert.Equal(Wired(1, 0, room) + owner.Name + "\u0002model_a\u0002Better room\u0002Come in\u0002" + Wired(0, 3, 0, 30), owner.Receive(54));
                owner.Send(152, Wired(room));
                Assert.Equal(Wired(room, 3), owner.Receive(222));

                owner.Enter(room);
                other.Enter(room);
                other.Send(261, Wired(1));
                Assert.Equal(Wired(1), other.Receive(345));
                other.Send(261, Wired(1));
                // other's second vote and the owner's vote on his own room must both be ignored,
                // so the sum stays at 1.
                owner.Send(261, Wired(1));
                owner.Sync();
                Assert.Equal(1, ServerFixture.Int("SELECT SUM(vote) FROM room_votes WHERE roomid = @0", room));
                // Sending 59 again returns the current score on 345.
                owner.Send(59);
                Assert.Equal(Wired(1), owner.Receive(345));
            }
        }

        [Fact]
        public void RoomEventIsCreatedShownEditedAndEnded()
        {
            using (TestClient owner = ServerFixture.Login("host"))
            using (TestClient visitor = ServerFixture.Login("visitor"))
            {
                int room = ServerFixture.NewRoom(owner.Name);
                owner.Enter(room);
                visitor.Enter(room);
                visitor.Send(345);
                Assert.Equal(Wired(0, 0), visitor.Receive(367));
                owner.Send(345);
                // Only the owner is offered event creation: 1 for the owner and 0 for the visitor.
                Assert.Equal(Wired(1, 0), owner.Receive(367));
                owner.Send(346, Wired(2) + Str("Party") + Str("Dance all night"));
                string shown = owner.ID + "\u0002" + owner.Name + "\u0002" + room + "\u0002" + Wired(2) + "Party\u0002Dance all night\u0002";
                Assert.StartsWith(shown, visitor.Receive(370));
                owner.Send(345);
                // While an event is running, the owner is no longer offered a new one.
                Assert.Equal(Wired(0, 0), owner.Receive(367));

                visitor.Send(57);
                // Going through 57 and 59 again sends the running event to a visitor who arrives
                // after it began.
                visitor.Send(59);
                Assert.StartsWith(shown, visitor.Receive(370));
                owner.Send(348, Wired(2) + Str("Quiz") + Str("Questions"));
                Assert.Contains("Quiz\u0002Questions\u0002", visitor.Receive(370));
                visitor.Send(350, Wired(2));
                // 350 lists the events of category 2, where the edited name Quiz now appears.
                Assert.Contains(Wired(2) + "Quiz\u0002", visitor.Receive(351));
                owner.Send(347);
                // Ending the event sends -1 to those inside, and the category list is empty again.
                Assert.Equal("-1\u0002", visitor.Receive(370));
                visitor.Send(350, Wired(2));
                Assert.Equal(Wired(2, 0), visitor.Receive(351));
            }
        }
    }
}
