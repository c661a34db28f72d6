/*
 * Database connection settings as a value type: server address, login and database name.
 */
using System.Data.OleDb;
using System.Windows;
using BkLogger;

namespace MelveDex
{
    public struct DBConf
    {
        public string IP;
        public string UserID;
        public string Pwd;
        public string DBName;
    }
}
