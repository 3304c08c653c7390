/*
 * Drives the running server through TestClient connections, sending message ids with encoded
 * arguments and checking the header and body of each reply. ServerFixture logs users in, writes
 * rows before a step and reads rows back afterward. Wired and Str, imported from TestClient, build
 * the argument encodings. Some tests also check userManager to confirm the server's in-memory user
 * list.
 */
using System;
using System.Linq;
using Holo.Managers;
using Xunit;
using static Holo.Tests.TestClient;

namespace Holo.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share it and do not run in parallel with each other.
    /// </summary>
    [Collection("server")]
    public class AccountTests
    {
        [Fact]
        public void EncodingWritesTheWireNumbers()
        {
            // Checks that encoding and decoding of the two-character number agree in both
            // directions.
            Assert.Equal("BK", Encoding.encodeB64(139));
            Assert.Equal(139, Encoding.decodeB64("BK"));
            // The inputs and the expected strings are paired by position, so 1000 must encode as
            // "XzC".
            Assert.Equal(new[] { "H", "I", "K", "PA", "M", "XzC" }, new[] { 0, 1, 3, 4, -1, 1000 }.Select(Encoding.encodeVL64));
            // a value is read off the front of a longer text
            Assert.Equal(-1000, Encoding.decodeVL64(Encoding.encodeVL64(-1000) + "PA"));
        }

        [Fact]
        public void ConnectingClientGetsHello()
        {
            // A new connection is greeted with message 0, which has an empty body.
            using (TestClient client = new TestClient())
                Assert.Equal("", client.Receive(0));
        }

        [Fact]
        public void ValidTicketLogsIn()
        {
            using (TestClient client = ServerFixture.Connect("sso", 5))
            {
                client.Send(204, Str("ticket-" + client.Name));
                // The rights message must grant login and alert but must not contain the ban
                // right.
                string rights = client.Receive(2);
                Assert.Contains("fuse_login\u0002", rights);
                Assert.Contains("fuse_alert\u0002", rights);
                Assert.DoesNotContain("fuse_ban", rights);
                // After login, messages 290, 3 and 455 arrive in that order.
                Assert.Equal(Wired(1, 0), client.Receive(290));
                client.Receive(3);
                Assert.Equal(Wired(0) + "\u0002", client.Receive(455));
                Assert.True(userManager.containsUser(client.ID));
            }
        }

        [Fact]
        public void BannedAndUnknownTicketsAreDisconnected()
        {
            using (TestClient banned = ServerFixture.Connect("banned"))
            {
                // The ban row is written before the ticket is sent, so the login finds it.
                ServerFixture.Exec("INSERT INTO users_bans(userid,reason,ban_expire) VALUES (@0,'cheating',NOW() + INTERVAL 1 DAY)", banned.ID);
                banned.Send(204, Str("ticket-" + banned.Name));
                Assert.Equal("cheating", banned.Receive(35));
                Assert.False(userManager.containsUser(banned.ID));
                // Taken together, the two checks bound when the server drops a banned connection:
                // not within the first wait, but within the second.
                Assert.False(banned.Closed(8000));
                Assert.True(banned.Closed(4000));
            }
            using (TestClient unknown = new TestClient())
            {
                unknown.Receive(0);
                unknown.Send(204, Str("no-such-ticket"));
                // An unknown ticket gets the connection closed.
                Assert.True(unknown.Closed(3000));
            }
        }

        [Fact]
        public void SessionMessagesAreAnswered()
        {
            using (TestClient client = ServerFixture.Login("session"))
            {
                client.Send(206);
                Assert.Equal(Wired(0), client.Receive(277));
                client.Send(2002);
                Assert.Contains("dd-MM-yyyy\u0002", client.Receive(257));
                client.Send(49);
                // Message 163 carries today's date in the same dd-MM-yyyy format that message 257
                // announces.
                Assert.Equal(DateTime.Today.ToString("dd-MM-yyyy"), client.Receive(163));
                client.Send(315, Wired(1234));
                Assert.Equal(Wired(1234), client.Receive(354));
                client.Send(360);
                Assert.Equal(Wired(0), client.Receive(425));
                client.Send(228);
                Assert.Equal(Wired(1, 0), client.Receive(308));
                // frames that arrive together are all handled
                client.Send(196);
                client.Send(206);
                client.Receive(277);
            }
        }

        [Fact]
        public void DisconnectRemovesTheUser()
        {
            TestClient client = ServerFixture.Login("leaving");
            Assert.True(userManager.containsUser(client.ID));
            client.Dispose();
            // WaitUntil is needed because the server removes the user only after it notices the
            // closed connection.
            ServerFixture.WaitUntil(() => !userManager.containsUser(client.ID));
        }

        [Fact]
        public void OwnAccountIsReadFromTheRows()
        {
            // The third argument is read back below as the credit balance 42.
            using (TestClient client = ServerFixture.Login("account", 1, 42))
            {
                ServerFixture.Exec("UPDATE users SET tickets = 7, groupid = 3, group_status = 2 WHERE id = @0", client.ID);
                ServerFixture.Exec("INSERT INTO users_club(userid,days_left,months_expired,months_left) VALUES (@0,12,3,1)", client.ID);
                ServerFixture.Exec("INSERT INTO users_badges(userid,badgeid,slotid) VALUES (@0,'ADM',1),(@0,'HC1',0)", client.ID);
                ServerFixture.Exec("INSERT INTO users_tags(userid,tag) VALUES (@0,'music'),(@0,'games')", client.ID);
                ServerFixture.Exec("INSERT INTO groups_details(id,name,description,badge,roomid) VALUES (3,'Builders','We build','b03',0)");

                client.Send(7);
                Assert.StartsWith(client.ID + "\u0002" + client.Name + "\u0002hd-180-1\u0002M\u0002hi\u0002", client.Receive(5));
                client.Send(8);
                Assert.Equal("42", client.Receive(6));
                client.Send(26);
                Assert.Equal("club\u0002" + Wired(12, 3, 1, 1), client.Receive(7));
                client.Send(157);
                // Matches refreshBadges: the count 2, both ids in badgeid order, then the single
                // worn pair, slot 1 with ADM.
                Assert.Equal(Wired(2) + "ADM\u0002HC1\u0002" + Wired(1) + "ADM\u0002", client.Receive(229));
                client.Send(158, Wired(2) + Str("HC1"));
                // After HC1 is worn in slot 2, only HC1 is listed as worn, and the next line
                // checks that ADM's slot is back to 0.
                Assert.Equal(Wired(2) + "ADM\u0002HC1\u0002" + Wired(2) + "HC1\u0002", client.Receive(229));
                Assert.Equal(0, ServerFixture.Int("SELECT slotid FROM users_badges WHERE userid = @0 AND badgeid = 'ADM'", client.ID));
                client.Send(370);
                Assert.Equal(Wired(3, 2), client.Receive(310));
                client.Send(263, Wired(client.ID));
                Assert.Equal(Wired(client.ID, 2) + "games\u0002music\u0002", client.Receive(350));
                client.Send(231, Wired(3));
                Assert.Equal(Wired(3) + "Builders\u0002We build\u0002" + Wired(0), client.Receive(311));
                client.Send(231, Wired(99));
                // An unknown group id gives -1 alone.
                Assert.Equal(Wired(-1), client.Receive(311));
                client.Send(213);
                Assert.StartsWith(Wired(ServerFixture.Int("SELECT COUNT(*) FROM catalogue_items")) + "chair_polyfon\u0002" + Wired(1), client.Receive(295));
            }
        }

        [Fact]
        public void VoucherAddsItsCreditsOnce()
        {
            using (TestClient client = ServerFixture.Login("voucher", 1, 10))
            {
                ServerFixture.Exec("INSERT INTO vouchers(voucher,credits) VALUES ('GIFT25',25)");
                client.Send(129, Str("GIFT25"));
                // The 10 starting credits plus the voucher's 25 give 35.
                Assert.Equal("35", client.Receive(6));
                client.Receive(212);
                Assert.Equal(35, ServerFixture.Int("SELECT credits FROM users WHERE id = @0", client.ID));
                client.Send(129, Str("GIFT25"));
                // A second redeem is answered with message 213 and "1", and the balance stays 35.
                Assert.Equal("1", client.Receive(213));
                Assert.Equal(35, ServerFixture.Int("SELECT credits FROM users WHERE id = @0", client.ID));
            }
        }

        [Fact]
        public void TicketsAreBoughtForYourselfOrAnother()
        {
            using (TestClient buyer = ServerFixture.Login("tickets", 1, 8))
            using (TestClient friend = ServerFixture.Login("ticketfriend"))
            {
                buyer.Send(105, Wired(1) + Str(buyer.Name));
                // Buying one ticket for yourself takes the credits from 8 to 7 and gives a ticket
                // count of 2.
                Assert.Equal("7", buyer.Receive(6));
                Assert.Equal("2", buyer.Receive(124));
                buyer.Receive(67);
                buyer.Send(105, Wired(2) + Str(friend.Name));
                // The larger purchase for the friend leaves the buyer with 1 credit, and the
                // friend is sent a ticket count of 20.
                Assert.Equal("1", buyer.Receive(6));
                Assert.Equal("20", friend.Receive(124));
                Assert.Equal(20, ServerFixture.Int("SELECT tickets FROM users WHERE id = @0", friend.ID));
                Assert.Equal(1, ServerFixture.Int("SELECT credits FROM users WHERE id = @0", buyer.ID));
                buyer.Send(105, Wired(1) + Str("nobody"));
                // An unknown name is echoed back in message 76.
                Assert.Equal("nobody", buyer.Receive(76));
                buyer.Send(105, Wired(2) + Str(buyer.Name));
                // With 1 credit left, the larger purchase is refused with message 68, and the
                // buyer's tickets stay at 2.
                buyer.Receive(68);
                Assert.Equal(2, ServerFixture.Int("SELECT tickets FROM users WHERE id = @0", buyer.ID));
            }
        }
    }
}
