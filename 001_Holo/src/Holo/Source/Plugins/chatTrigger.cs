/*
 * Holds the words, replies, serve replies and served item for one chat trigger. Callers test a
 * word with containsWord and draw a random reply from Reply or serveReply.
 */
using System;

namespace Holo.Source.Plugins
{
    public class chatTrigger
    {
        private string[] Words;
        private string[] Replies;
        private string[] serveReplies;
        internal string serveItem;
        internal chatTrigger(string[] Words, string[] Replies,  string[] serveReplies, string serveItem)
        {
            this.Words = Words;
            this.Replies = Replies;
            this.serveReplies = serveReplies;
            this.serveItem = serveItem;
        }

        /// <summary>
        /// Strips one trailing question mark, then matches case-sensitively and exactly. "hello?"
        /// matches a stored "hello", but "Hello" does not. An empty Word throws from Substring.
        /// </summary>
        internal bool containsWord(string Word)
        {
            if (Word.Substring(Word.Length - 1, 1) == "?")
                Word = Word.Substring(0, Word.Length - 1);
            for (int i = 0; i < Words.Length; i++)
                if (Words[i] == Word)
                    return true;
            return false;
        }

        internal string Reply
        {
            get
            {
                // A new Random seeded with the current millisecond is created on each read, so two
                // reads within the same millisecond return the same reply.
                return Replies[new Random(DateTime.Now.Millisecond).Next(0, Replies.Length)];
            }
        }

        internal string serveReply
        {
            get
            {
                return serveReplies[new Random(DateTime.Now.Millisecond).Next(0, serveReplies.Length)];
            }
        }

    }
}
