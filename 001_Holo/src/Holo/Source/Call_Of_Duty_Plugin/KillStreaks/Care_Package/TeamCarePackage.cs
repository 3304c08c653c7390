/*
 * Declares a class for a team care package that has no fields or methods.
 */
using System.Net.Sockets;

using MySql.Data;
using MySql.Data.Types;
using MySql.Data.MySqlClient;

using Holo;
using Holo.Managers;
using Holo.Virtual;
using Holo.Virtual.Rooms;
using Holo.Virtual.Users;



namespace Holo.Source.Call_Of_Duty_Plugin.KillStreaks.Care_Package
{
    class TeamCarePackage
    {
    }
}
