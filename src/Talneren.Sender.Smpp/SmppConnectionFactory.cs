/*
 * Keeps one SmppConnection per Host, Port and SystemId for the whole process, creating it on first
 * request and disposing it on removal.
 */
using System.Collections.Generic;
using System.Linq;
using Talneren.Sender.Core;

namespace Talneren.Sender.Smpp
{
    public static class SmppConnectionFactory
    {
        /// <summary>
        /// One shared list for the process. Lookups and changes hold its lock.
        /// </summary>
        static readonly List<SmppConnection> Connections=new List<SmppConnection>(); 
        public static IProviderConnection GetConnection(SmppConnectionProperties props)
        {
            lock (Connections)
            {
                // A match on these three fields returns the existing connection even if other
                // properties such as Password or MaxSpeed differ, so the first caller's values
                // stay in use.
                var connection = Connections.FirstOrDefault(c => c.ConnectionProperties.Host == props.Host && c.ConnectionProperties.Port == props.Port && c.ConnectionProperties.SystemId == props.SystemId);
                if (connection != null) return connection;

                var smppConnection = new SmppConnection(props);
                Connections.Add(smppConnection);

                return smppConnection;
            }
        }

        public static void RemoveConnection(SmppConnectionProperties props)
        {
            lock (Connections)
            {
                var connection = Connections.FirstOrDefault(c => c.ConnectionProperties.Host == props.Host && c.ConnectionProperties.Port == props.Port && c.ConnectionProperties.SystemId == props.SystemId);
                if (connection == null) return;
                // Disposed before removal, so a later GetConnection with the same key builds a
                // fresh connection.
                connection.Dispose();
                Connections.Remove(connection);
            }
        }
    }
}
