/*
 * Checks the messenger through live clients: friend requests, accepting, declining and removing,
 * private messages, invites, following a friend, status updates and user search. Most clients open
 * the messenger first through Messenger. The database is read after each step to confirm what was
 * stored or deleted.
 */
using System;
using Xunit;
using static Holo.Tests.TestClient;

namespace Holo.Tests
{
    [Collection("server")]
    public class MessengerTests
    {
        /// <summary>
        /// Logs in, asks for the friend list on 12 and reads the 12 reply before returning, so a
        /// test's own receives don't meet that reply.
        /// </summary>
        private static TestClient Messenger(string prefix)
        {
            TestClient client = ServerFixture.Login(prefix);
            client.Send(12);
            client.Receive(12);
            return client;
        }

        [Fact]
        public void FriendIsRequestedAcceptedAndRemoved()
        {
            using (TestClient a = Messenger("asker"))
            using (TestClient b = Messenger("asked"))
            {
                a.Send(39, Str(b.Name));
                // The receiver gets the request as a count, then the asker's name and id.
                Assert.Equal(Wired(1) + a.Name + "\u0002" + a.ID + "\u0002", b.Receive(132));
                // a second request to the same user is not stored
                a.Send(39, Str(b.Name));
                a.Sync();
                Assert.Equal(1, ServerFixture.Int("SELECT COUNT(*) FROM messenger_friendrequests WHERE userid_to = @0", b.ID));
                b.Send(233);
                Assert.Equal(Wired(1, 1) + a.Name + "\u0002" + a.ID + "\u0002", b.Receive(314));

                // Accepting with count 1 and request 1 sends both sides a 13 update adding the
                // other. It also stores the friendship row from a to b and deletes the request.
                b.Send(37, Wired(1, 1));
                Assert.StartsWith(Wired(0, 1, 1, a.ID) + a.Name + "\u0002", b.Receive(13));
                Assert.StartsWith(Wired(0, 1, 1, b.ID) + b.Name + "\u0002hi\u0002" + Wired(1), a.Receive(13));
                Assert.Equal(1, ServerFixture.Int("SELECT COUNT(*) FROM messenger_friendships WHERE userid = @0 AND friendid = @1", a.ID, b.ID));
                Assert.Equal(0, ServerFixture.Int("SELECT COUNT(*) FROM messenger_friendrequests WHERE userid_to = @0", b.ID));

                // Removing sends both sides 138 with the other's id and deletes the friendship
                // row.
                a.Send(40, Wired(1, b.ID));
                Assert.Equal(Wired(1, b.ID), a.Receive(138));
                Assert.Equal(Wired(1, a.ID), b.Receive(138));
                Assert.Equal(0, ServerFixture.Int("SELECT COUNT(*) FROM messenger_friendships WHERE friendid = @0", b.ID));
            }
        }

        [Fact]
        public void RequestIsDeclined()
        {
            using (TestClient a = Messenger("decliner"))
            {
                int other = ServerFixture.Login("declined").ID;
                ServerFixture.Exec("INSERT INTO messenger_friendrequests(userid_to,userid_from,requestid) VALUES (@0,@1,4)", a.ID, other);
                // Declining by request id 4 deletes the row inserted just above.
                a.Send(38, Wired(1, 4));
                a.Sync();
                Assert.Equal(0, ServerFixture.Int("SELECT COUNT(*) FROM messenger_friendrequests WHERE userid_to = @0", a.ID));
            }
        }

        [Fact]
        public void MessagesInvitesFollowAndUpdatesReachFriends()
        {
            using (TestClient a = ServerFixture.Login("friendly"))
            using (TestClient b = Messenger("online"))
            {
                TestClient c = ServerFixture.Login("offline");
                TestClient stranger = ServerFixture.Login("stranger");
                ServerFixture.Exec("INSERT INTO messenger_friendships(userid,friendid) VALUES (@0,@1),(@2,@0)", a.ID, b.ID, c.ID);
                a.Send(12);
                string list = a.Receive(12);
                // The rows are a to b and c to a, yet a's list counts 2 friends, so a friendship
                // is read in either direction.
                Assert.StartsWith(Wired(2), list);
                Assert.Contains(c.Name + "\u0002hi\u0002" + Wired(1, 0) + "hd-180-1\u0002", list);
                c.Dispose();
                // c is disposed and the test waits until the user manager drops it, so c is
                // offline from here on.
                ServerFixture.WaitUntil(() => !Managers.userManager.containsUser(c.ID));

                a.Send(33, Wired(b.ID) + Str("hi there"));
                Assert.Equal(Wired(a.ID) + "hi there\u0002", b.Receive(134));
                a.Send(33, Wired(c.ID) + Str("are you there?"));
                // A message to an offline friend answers 261 with 5 and a's id; one to a
                // non-friend answers with 4.
                Assert.Equal(Wired(5, a.ID), a.Receive(261));
                a.Send(33, Wired(stranger.ID) + Str("hello"));
                Assert.Equal(Wired(4, a.ID), a.Receive(261));

                // The first 15 reports c's change after going offline; the second finds nothing
                // new and returns two zeros.
                a.Send(15);
                Assert.Equal(Wired(0, 1, c.ID) + "hi\u0002" + Wired(0, 0) + "\u0002today\u0002", a.Receive(13));
                a.Send(15);
                Assert.Equal(Wired(0, 0), a.Receive(13));

                // Following b answers 260 with 2 while b is in no room, and 0 for a stranger. Once
                // b has entered a room it answers 286 with that room.
                a.Send(262, Wired(b.ID));
                Assert.Equal(Wired(2), a.Receive(260));
                a.Send(262, Wired(stranger.ID));
                Assert.Equal(Wired(0), a.Receive(260));
                int room = ServerFixture.NewRoom(b.Name);
                b.Enter(room);
                a.Send(262, Wired(b.ID));
                Assert.Equal(Wired(0, room), a.Receive(286));
                a.Send(15);
                Assert.Equal(Wired(0, 1, b.ID) + "hi\u0002" + Wired(1, 1) + "hd-180-1\u0002today\u0002", a.Receive(13));

                // The invite lists 2 ids, but only the friend b receives 135.
                a.Send(34, Wired(2, b.ID, stranger.ID) + Str("come over"));
                Assert.Equal(Wired(a.ID) + "come over\u0002", b.Receive(135));
                Assert.Null(stranger.TryReceive(135, 800));

                // friends come first, then the others, online ones with their figure
                a.Send(41, Str(b.Name));
                Assert.Equal(Wired(1, b.ID) + b.Name + "\u0002hi\u0002" + Wired(1, 1) + "\u0002" + Wired(1) + "hd-180-1\u0002\u0002" + Wired(0), a.Receive(435));
                a.Send(41, Str(stranger.Name));
                // The stranger is no friend, so the first count is 0 and the stranger is found in
                // the second list.
                Assert.StartsWith(Wired(0, 1, stranger.ID), a.Receive(435));
                stranger.Dispose();
            }
        }
    }
}
