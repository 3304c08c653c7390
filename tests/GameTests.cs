/*
 * Exercises the game lobby through two clients: listing levels and high scores, creating a game,
 * joining, watching, chatting, removing a player, starting and leaving. A second test turns games
 * off through configuration and checks that the lobby stays silent.
 */
using System;
using System.IO;
using Xunit;
using static Holo.Tests.TestClient;

namespace Holo.Tests
{
    [Collection("server")]
    public class GameTests
    {
        [Fact]
        public void LobbyCreatesJoinsChatsKicksStartsAndLeaves()
        {
            using (TestClient owner = ServerFixture.Login("gameowner"))
            using (TestClient player = ServerFixture.Login("gameplayer"))
            {
                ServerFixture.Exec("INSERT INTO games_highscores(levelid,username,score) VALUES (2,'ace',900),(2,'bob',1200)");
                owner.Send(288);
                Assert.Equal(Wired(1), owner.Receive(387));
                owner.Send(302);
                Assert.Equal(Wired(2, 1) + "Sky Peak\u0002" + Wired(2) + "Barebones Classic\u0002", owner.Receive(409));
                owner.Send(291, Wired(2));
                // Scores for level 2 come back highest first, bob's 1200 before ace's 900, though
                // ace was inserted first.
                Assert.Equal(Wired(2, 2) + "bob\u0002" + Wired(1200) + "ace\u0002" + Wired(900), owner.Receive(391));

                owner.Send(300, Str("1") + Wired(1, 2, 0));
                string game = owner.Receive(417);
                // decodeVL64 reads the leading number of the 417 reply, the new game's id, which
                // every later request names.
                int gameID = Encoding.decodeVL64(game);
                Assert.Equal(Wired(gameID, 2, 1, 1) + owner.Name + "\u0002" + Wired(2, 1, 1) + owner.Name + "\u0002" + Wired(0), game);
                player.Send(301);
                Assert.Contains(Wired(gameID) + owner.Name + "\u0002" + Wired(1), player.Receive(410));

                player.Send(309, Wired(gameID, 1));
                Assert.EndsWith(Wired(1, 2) + player.Name + "\u0002", owner.Receive(417));
                player.Receive(417);
                player.Send(311, Wired(gameID));
                Assert.EndsWith(Wired(1, 2) + player.Name + "\u0002", player.Receive(417));
                player.Send(298, Str("good luck"));
                Assert.Equal(Wired(2) + "good luck\u0002", owner.Receive(26));

                // After these two 306 requests the player gets 419 with 1 and the owner's game
                // view ends with 0. The player therefore rejoins with 309 before the start.
                player.Send(306, Wired(1));
                owner.Send(306, Wired(2));
                Assert.Equal(Wired(1), player.Receive(419));
                Assert.EndsWith(Wired(0), owner.Receive(417));
                player.Send(309, Wired(gameID, 0));
                player.Receive(417);
                // only the owner starts the game
                player.Send(307, Wired(gameID));
                Assert.Null(owner.TryReceive(418, 800));
                owner.Send(307, Wired(gameID));
                Assert.Equal(Wired(gameID), owner.Receive(418));
                owner.Send(301);
                // Once started, the game appears in the second part of the list, after an empty
                // first count.
                Assert.StartsWith(Wired(0, 1, gameID), owner.Receive(410));

                player.Send(310);
                Assert.Equal(Wired(-1), player.Receive(419));
                owner.Send(299);
                Assert.Equal(Wired(-1), owner.Receive(419));
                owner.Send(311, Wired(gameID));
                // With both players gone, asking to watch the game returns no view.
                Assert.Null(owner.TryReceive(417, 800));
            }
        }

        [Fact]
        public void GamesCanBeSwitchedOff()
        {
            // Eucalypt.Config is static, so it is swapped for one read from a temp file with games
            // disabled and restored in finally. The collection keeps the other server tests from
            // running during the swap.
            EucalyptConfig enabled = Eucalypt.Config;
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "games.enabled=0\n");
            Eucalypt.Config = new EucalyptConfig(path);
            try
            {
                using (TestClient user = ServerFixture.Login("nogames"))
                {
                    user.Send(288);
                    Assert.Null(user.TryReceive(387, 800));
                }
            }
            finally { Eucalypt.Config = enabled; }
        }
    }
}
