/*
 * Runs chat commands by name. The constructor lists the allowed command words. BoolCommand splits
 * the typed text on spaces, checks the first word against that list and calls the method of the
 * same name through reflection. The words and the full text are kept in fields so the called
 * method, which takes no parameters, can read them. The one listed command, ha, lets a user with
 * administrator rights send an alert carrying their name to every connected user.
 */
#region Librarys

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

using Holo.Managers;
using Holo.Virtual.Users;


#endregion

namespace Holo.Source.Aleeda_Plugin.Command_Handling
{
    class Commands
    {
        /// <summary>
        /// Allowed command words. Each must equal the name of a parameterless instance method of
        /// this class, or GetMethod returns null and Invoke throws.
        /// </summary>
        public List<string> Command;

        private string[] args;
        private string command;
        private StringBuilder Response;

        #region External Modes
        #endregion

        private virtualUser User;

        public Commands(virtualUser User)
        {
            this.User = User;
            this.Command = new List<string>();
            this.Response = new StringBuilder(0);
            string[] commands = new[] { "ha" };
            foreach (string c in commands)
            {
                this.Command.Add(c);
            }
        }

        /// <summary>
        /// Returns true only when the first word is a listed command and it ran.
        /// </summary>
        public bool BoolCommand(string command)
        {
            // An empty string splits into one empty word, which is not listed, so the result is
            // false.
            string[] args = command.Split(' ');
            if (this.Command.Contains(args[0]))
            {
                this.args = args;
                this.command = command; 

                MethodInfo methodInfo = typeof(Commands).GetMethod(args[0], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                methodInfo.Invoke(this, null);
                return true;
            }
            return false;
        }



        #region Private Methods

        private void ha()
        {
            if (rankManager.HasRight(this.User._Rank, "fuse_administrator_access"))
            {
                // Skips the three characters "ha " so only the alert text remains; "ha" with
                // no text sends nothing.
                if (this.command.Length <= 3)
                    return;
                string Msg = this.command.Substring(3);
                string username = this.User._Username;
                // userManager.sendData goes to all users, while the denial below goes only to this
                // user through User.sendData.
                userManager.sendData("BK" + stringManager.getString("scommand_hotelalert") + "\r" + Msg + "\r - " + username);
                return;
            }
            else
            {
                User.sendData("BKYou don't have rights to this command!");
            }
        }
        #endregion
    }
}
