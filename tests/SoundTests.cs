/*
 * Drives one owner and one guest through the whole sound machine flow in a single room, checking
 * replies and database rows after each step. The owner places the machine, loads and ejects sample
 * sets, then saves, lists, edits, queues, burns and deletes a song. The guest checks what the room
 * sees. The steps build on each other, so their order matters.
 */
using System;
using Xunit;
using static Holo.Tests.TestClient;

namespace Holo.Tests
{
    [Collection("server")]
    public class SoundTests
    {
        [Fact]
        public void SongIsMadeEditedPlayedBurntAndDeleted()
        {
            using (TestClient owner = ServerFixture.Login("composer", 1, 5))
            using (TestClient guest = ServerFixture.Login("audience"))
            {
                // Keep the room and the ids of the three furniture items, types 16, 18 and 19;
                // later messages and SQL checks use them.
                int room = ServerFixture.NewRoom(owner.Name);
                int machine = ServerFixture.Give(owner.ID, 16), set1 = ServerFixture.Give(owner.ID, 18), set2 = ServerFixture.Give(owner.ID, 19);
                owner.Enter(room);
                guest.Enter(room);
                owner.Send(90, machine + " 3 3 0");
                owner.Send(239);
                // Before any load, 301 is empty and 302 holds two entries. Each 219 load moves an
                // entry from 302 to 301, as the next asserts show.
                Assert.Equal(Wired(0), owner.Receive(301));
                Assert.Equal(Wired(2, 1, 2), owner.Receive(302));
                owner.Send(219, Wired(1, 1));
                Assert.Equal(Wired(1, 1, 1), owner.Receive(301));
                Assert.Equal(Wired(1, 2), owner.Receive(302));
                owner.Send(219, Wired(2, 1));
                owner.Send(219, Wired(2, 2));
                Assert.Equal(Wired(2, 1, 1, 2, 2), owner.Receive(301));
                // Ejecting with 220 shrinks 301 and restores 302, and the database shows set2 no
                // longer in a room.
                owner.Send(220, Wired(2));
                Assert.Equal(Wired(1, 1, 1), owner.Receive(301));
                Assert.Equal(Wired(1, 2), owner.Receive(302));
                Assert.Equal(0, ServerFixture.Int("SELECT roomid FROM furniture WHERE id = @0", set2));

                // The malformed song goes first, so the single-row count below shows it was
                // refused and only the valid one was stored.
                owner.Send(240, Str("Tune") + Str("nonsense"));
                owner.Send(240, Str("Tune") + Str("1:1,4;2,2:2:1,3:"));
                Assert.Equal(Wired(machine) + "Tune\u0002", owner.Receive(331));
                int song = ServerFixture.Int("SELECT MAX(id) FROM soundmachine_songs WHERE userid = @0", owner.ID);
                Assert.Equal(1, ServerFixture.Int("SELECT COUNT(*) FROM soundmachine_songs WHERE userid = @0", owner.ID));
                owner.Send(244);
                Assert.Equal(Wired(1, song, 6) + "Tune\u0002" + Wired(0), owner.Receive(322));

                owner.Send(241, Wired(song));
                Assert.Equal(Wired(song) + "Tune\u00021:1,4;2,2:2:1,3:\u0002", owner.Receive(300));
                owner.Send(242, Wired(song) + Str("Better tune") + Str("1:1,8:"));
                owner.Receive(339);
                Assert.Equal(Wired(1, song, 8) + "Better tune\u0002" + Wired(0), owner.Receive(322));
                // The guest gets an empty 323 list here because nothing is queued yet.
                Assert.Equal(Wired(0), guest.Receive(323));

                // Queuing with 243 pushes the list, with the owner's name, to the guest; 245
                // returns the same list on request.
                owner.Send(243, Wired(1, song));
                Assert.Equal(Wired(1, song, 0) + "Better tune\u0002" + owner.Name + "\u0002", guest.Receive(323));
                guest.Send(245);
                Assert.Equal(Wired(1, song, 0) + "Better tune\u0002" + owner.Name + "\u0002", guest.Receive(323));
                guest.Send(221, Wired(song));
                Assert.StartsWith(Wired(song) + "Better tune\u0002", guest.Receive(300));

                // Burning is checked three ways: the balance in message 6, the users row, and a
                // type 20 disk pointing at the song.
                owner.Send(254, Wired(song));
                Assert.Equal("4", owner.Receive(6));
                Assert.Contains("song_disk", owner.Receive(140));
                Assert.Equal(song, ServerFixture.Int("SELECT songid FROM furniture WHERE ownerid = @0 AND tid = 20", owner.ID));
                Assert.Equal(4, ServerFixture.Int("SELECT credits FROM users WHERE id = @0", owner.ID));

                // Deleting empties the guest's queued list.
                owner.Send(248, Wired(song));
                Assert.Equal(Wired(0), guest.Receive(323));
                // a burnt song stays for its disk
                Assert.Equal(0, ServerFixture.Int("SELECT machineid FROM soundmachine_songs WHERE id = @0", song));
            }
        }
    }
}
