/*
 * Checks help calls and moderation against a running server. Raised-rank clients act alongside
 * plain users whose attempts must do nothing: rank 5 for staff, rank 6 for the boss. Help calls go
 * from submission to staff, then pickup, reply and following the caller into the room. Moderation
 * uses message 200, whose two leading numbers pick a user or the room and then the action.
 */
using System;
using Xunit;
using static Holo.Tests.TestClient;

namespace Holo.Tests
{
    [Collection("server")]
    public class HelpTests
    {
        [Fact]
        public void CallIsSeenPickedAnsweredAndFollowed()
        {
            using (TestClient caller = ServerFixture.Login("caller"))
            using (TestClient staff = ServerFixture.Login("moderator", 5))
            using (TestClient user = ServerFixture.Login("bystander"))
            {
                int room = ServerFixture.NewRoom(caller.Name);
                caller.Enter(room);
                caller.Send(86, Str("I am stuck"));
                caller.Receive(321);
                string call = staff.Receive(148);
                int callID = int.Parse(call.Split('\u0002')[0]);
                Assert.EndsWith("\u0002" + caller.Name + "\u0002I am stuck\u0002" + Wired(room) + ServerFixture.Scalar("SELECT name FROM rooms WHERE id = @0", room) + "\u0002\u0002", call);
                Assert.Null(user.TryReceive(148, 800));

                caller.Send(237);
                // 237 lists the caller's pending calls as a count, then id and text. After staff
                // pick the call up the count is 0.
                Assert.Equal(Wired(1) + callID + "\u0002I am stuck\u0002", caller.Receive(319));
                // The bystander's pickup is ignored, so the first 149 the staff see is their own.
                user.Send(48, Wired(callID));
                staff.Send(48, Wired(callID));
                Assert.Equal(callID + "\u0002" + staff.Name + "\u0002", staff.Receive(149));
                caller.Send(237);
                Assert.Equal(Wired(0), caller.Receive(319));
                // 198 with 2 resends the call to staff marked with 2.
                staff.Send(198, Wired(callID, 2));
                Assert.StartsWith(callID + "\u0002" + Wired(2), staff.Receive(148));
                staff.Send(199, Wired(callID) + Str("On my way"));
                Assert.Equal("On my way\u0002", caller.Receive(274));
                // Following the caller's room returns 286 with the room id; the same request from
                // a plain user gets nothing.
                staff.Send(323, Wired(callID));
                Assert.Equal(Wired(0, room), staff.Receive(286));
                user.Send(323, Wired(callID));
                Assert.Null(user.TryReceive(286, 800));

                caller.Send(86, Str("never mind"));
                caller.Receive(321);
                // 238 removes the second call, which leaves a single help_calls row for the
                // caller: the first, picked call.
                caller.Send(238);
                caller.Receive(320);
                Assert.Equal(1, ServerFixture.Int("SELECT COUNT(*) FROM help_calls WHERE userid = @0", caller.ID));
            }
        }

        [Fact]
        public void ModerationActionsNeedTheirRights()
        {
            using (TestClient staff = ServerFixture.Login("guard", 5))
            using (TestClient target = ServerFixture.Login("troublemaker"))
            using (TestClient user = ServerFixture.Login("plain"))
            {
                int room = ServerFixture.NewRoom(user.Name);
                staff.Enter(room);
                target.Enter(room);
                user.Enter(room);
                // Wired(0, n) addresses one user by name, where 0 alerts, 1 kicks and 2 bans with
                // a length; Wired(1, n) acts on the whole room. From a plain user nothing arrives.
                user.Send(200, Wired(0, 0) + Str("hi") + Str("") + Str(target.Name));
                Assert.Null(target.TryReceive(139, 800));
                staff.Send(200, Wired(0, 0) + Str("Behave") + Str("") + Str(target.Name));
                Assert.Equal("Behave\u0002", target.Receive(139));
                staff.Send(200, Wired(0, 1) + Str("Out") + Str("") + Str(target.Name));
                target.Receive(18);
                Assert.Equal("2", user.Receive(29));
                // banning needs a higher rank
                staff.Send(200, Wired(0, 2) + Str("Gone") + Str("") + Str(target.Name) + Wired(2));
                Assert.Null(target.TryReceive(35, 800));

                staff.Send(200, Wired(1, 0) + Str("Room notice") + Str(""));
                Assert.Equal("Room notice\u0002", user.Receive(139));
                // A room kick sends 18 to the plain user while staff stay.
                staff.Send(200, Wired(1, 1) + Str("Room closed") + Str(""));
                user.Receive(18);
                Assert.Null(staff.TryReceive(18, 800));

                using (TestClient boss = ServerFixture.Login("boss", 6))
                {
                    // At rank 6 the ban goes through. The target gets 35 with the reason, its
                    // connection closes within 4 seconds, and users_bans holds the reason with an
                    // expiry still ahead.
                    boss.Send(200, Wired(0, 2) + Str("Gone") + Str("") + Str(target.Name) + Wired(2));
                    Assert.Equal("Gone", target.Receive(35));
                    Assert.True(target.Closed(4000));
                    Assert.Equal("Gone", ServerFixture.Scalar("SELECT reason FROM users_bans WHERE userid = @0 AND ban_expire > NOW()", target.ID));
                }
            }
        }
    }
}
