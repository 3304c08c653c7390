/*
 * Tests the recycler and the trade box through logged-in clients, checking both the replies and
 * the furniture rows. An item put into the recycler has roomid -2 until it is cancelled back to
 * the hand or recycled away. In a trade, the owners of the furniture change only once both sides
 * accept, and template 9 is refused as soon as it is offered.
 */
using System;
using Xunit;
using static Holo.Tests.TestClient;

namespace Holo.Tests
{
    [Collection("server")]
    public class RecyclerTradeTests
    {
        [Fact]
        public void RecyclerTurnsItemsIntoTheReward()
        {
            using (TestClient user = ServerFixture.Login("recycler"))
            {
                // A reward that needs one item and 0 minutes lets a single chair be recycled at
                // once.
                ServerFixture.Exec("INSERT IGNORE INTO recycler_rewards(itemcount,tid,minutes) VALUES (1,22,0)");
                int chair = ServerFixture.Give(user.ID, 1), table = ServerFixture.Give(user.ID, 2);
                // This item belongs to another user id, so the recycler must refuse it.
                int foreign = ServerFixture.Give(user.ID + 1000, 1);
                user.Enter(ServerFixture.NewPublicRoom(), true);
                user.Send(222);
                // The reward list includes the inserted entry 1, 22, 0.
                Assert.Equal(Wired(2, 1, 22, 0, 5, 22, 30), user.Receive(303));
                user.Send(223);
                // A status of 0 before anything is put in means nothing is being recycled.
                Assert.Equal(Wired(0), user.Receive(304));

                user.Send(225, Wired(1, foreign));
                Assert.Equal(Wired(0), user.Receive(304));
                user.Send(225, Wired(1, table));
                // Putting in the table answers 2 with reward template 22 and parks the table at
                // roomid -2.
                Assert.Equal(Wired(2, 22), user.Receive(304));
                Assert.Equal(-2, ServerFixture.Int("SELECT roomid FROM furniture WHERE id = @0", table));
                user.Send(226, Wired(0));
                Assert.Equal(Wired(0), user.Receive(304));
                // Cancelling with 0 returns the table to the hand at roomid 0.
                Assert.Equal(0, ServerFixture.Int("SELECT roomid FROM furniture WHERE id = @0", table));

                user.Send(225, Wired(1, chair));
                user.Receive(304);
                // Confirming with 1 deletes the chair and puts an item of template 22 in the hand,
                // which the 140 hand reply announces.
                user.Send(226, Wired(1));
                Assert.Equal(Wired(0), user.Receive(304));
                Assert.Contains("throne", user.Receive(140));
                Assert.Equal(0, ServerFixture.Int("SELECT COUNT(*) FROM furniture WHERE id = @0", chair));
                Assert.Equal(1, ServerFixture.Int("SELECT COUNT(*) FROM furniture WHERE ownerid = @0 AND tid = 22 AND roomid = 0", user.ID));
            }
        }

        [Fact]
        public void TradeSwapsItemsOnlyWhenBothAccept()
        {
            using (TestClient a = ServerFixture.Login("tradera"))
            using (TestClient b = ServerFixture.Login("traderb"))
            {
                int chair = ServerFixture.Give(a.ID, 1), trophy = ServerFixture.Give(a.ID, 9), table = ServerFixture.Give(b.ID, 2);
                int lobby = ServerFixture.NewPublicRoom();
                a.Enter(lobby, true);
                b.Enter(lobby, true);
                // Units are numbered in order of entry, so 2 is b. The request puts trd into b's
                // status and opens the box for both sides on 108.
                a.Send(71, "2");
                Assert.Contains("trd", b.Receive(34));
                Assert.Equal(a.Name + "\tfalse\t\r" + b.Name + "\tfalse\t\r", a.Receive(108));
                b.Receive(108);

                a.Send(72, trophy.ToString());
                // Template 9 is refused with a text on 139 and stays out of the box.
                Assert.Equal("This item can not be traded.\u0002", a.Receive(139));
                a.Send(72, chair.ToString());
                a.Receive(108);
                // b sees its own side first, then a's side with the chair's id.
                Assert.StartsWith(b.Name + "\tfalse\t\r" + a.Name + "\tfalse\tSI\u001e" + chair + "\u001e", b.Receive(108));
                b.Send(72, table.ToString());
                a.Receive(108);
                b.Receive(108);
                a.Send(69);
                Assert.StartsWith(a.Name + "\ttrue\t", a.Receive(108));
                b.Receive(108);
                b.Send(68);
                // After b's 68, a's acceptance reads false again and the chair still belongs to a.
                Assert.StartsWith(a.Name + "\tfalse\t", a.Receive(108));
                b.Receive(108);
                Assert.Equal(a.ID, ServerFixture.Int("SELECT ownerid FROM furniture WHERE id = @0", chair));
                a.Send(69);
                a.Receive(108);
                b.Receive(108);
                b.Send(69);
                // Once both accept, the box closes on 110 for each side and the offered items
                // swap, while the refused trophy stays with a.
                a.Receive(110);
                b.Receive(110);
                Assert.DoesNotContain("trd", b.Receive(34));
                // b.Sync waits until b's accept has been handled before the rows are read.
                b.Sync();
                Assert.Equal(b.ID, ServerFixture.Int("SELECT ownerid FROM furniture WHERE id = @0", chair));
                Assert.Equal(a.ID, ServerFixture.Int("SELECT ownerid FROM furniture WHERE id = @0", table));
                Assert.Equal(a.ID, ServerFixture.Int("SELECT ownerid FROM furniture WHERE id = @0", trophy));

                // a partner already trading can't be asked
                a.Send(71, "2");
                b.Receive(108);
                using (TestClient c = ServerFixture.Login("traderc"))
                {
                    c.Enter(lobby, true);
                    c.Send(71, "2");
                    // c's request for unit 2 gets no 108 within 800 ms, because b is already
                    // trading with a.
                    Assert.Null(c.TryReceive(108, 800));
                }
                // b's 70 closes the open box for both sides.
                b.Send(70);
                a.Receive(110);
                b.Receive(110);
            }
        }
    }
}
