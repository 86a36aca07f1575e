using System;
using System.Data;
using System.Collections;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Text;
using Microsoft.SqlServer.NotificationServices;

namespace Lime.Notifications.MyDeliveryProtocol
{
    /// <summary>
    /// Call a given stored procedure for each notification when delivering.
    /// </summary>
    public class StoredProcProtocol : IDeliveryProtocol
    {

        #region Fields

        // Temporary solution.  Ideally, we'd want to separate business logic
        // and protocol code
        bool multicast = false;
        NotificationStatusCallback notificationStatusCallback = null;

        //Parameters from config file

        string server = null;
        string database = null;
        string storedProc = null;
        string appName = null;
        int commandTimeout = 0;

        string connectionString = null;

        #endregion

        #region Constructor

        /// <summary>
        /// Required no-argument constructor
        /// </summary>
        public StoredProcProtocol()
        {
        }

        #endregion

        #region Protocol Implementation

        /// <summary>
        /// Initialization method, reads parameters from ndf file.
        /// </summary>
        public void Initialize(StringDictionary channelArgs, bool multicast, NotificationStatusCallback notificationStatusCallback)
        {

            //Save reference to callback function, used to log back success/failure
            this.multicast = multicast;
            // Stored for use by SendStatus after every delivery attempt.
            this.notificationStatusCallback = notificationStatusCallback;

            //Validate configuration parameters
            if (5 == channelArgs.Count)
            {
                // Only the count is checked, so five arguments with a misspelled key still pass
                // and leave that field null.
                server = channelArgs["Server"];
                database = channelArgs["Database"];
                // This key is lowercase, unlike the others, and must match the channel
                // configuration exactly as written.
                storedProc = channelArgs["storedProc"];
                appName = channelArgs["AppName"];
                // Throws FormatException if the value is not an integer; the command receives it
                // as seconds, where 0 means no timeout.
                commandTimeout = int.Parse(channelArgs["CommandTimeout"]);
            }
            else
                throw new ArgumentException("Inadequate number of arguments supplied.");

            StringBuilder csb = new StringBuilder();
            csb.AppendFormat("Data Source={0};", server);
            csb.AppendFormat("Initial Catalog={0};", database);
            csb.AppendFormat("Integrated Security=true;");
            // Values are inserted unescaped, so a semicolon in any setting would alter the
            // connection string.
            csb.AppendFormat("App={0}", appName);

            connectionString = csb.ToString();
        }

        /// <summary>
        /// Execute stored procedure for each notification in batch
        /// </summary>
        public void DeliverNotification(NotificationHeaders[] notificationHeaders, String body)
        {
            // Set only after a message's ExecuteNonQuery returns, so an empty batch reports
            // failure and a mid-batch exception reports failure for every message, including ones
            // already delivered.
            bool successfulDelivery = false;
            Exception failureException = null;

            try
            {

                // For each notification in batch, open database connection,
                // build command, and insert notification
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    SqlCommand cmd = conn.CreateCommand();

                    cmd.CommandTimeout = commandTimeout;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = storedProc;

                    //Loop through each notification in the batch
                    foreach (NotificationHeaders notification in notificationHeaders)
                    {
                        //Clear command parameters
                        cmd.Parameters.Clear();

                        //Generate command parameters from the protocol fields
                        if (null != notification.ProtocolFields)
                            foreach (string key in notification.ProtocolFields.Keys)
                                cmd.Parameters.AddWithValue(string.Format("@" + key), notification.ProtocolFields[key]);

                        // The connection is opened and closed per message; reopening on the same
                        // SqlConnection works because Close returns it to a closed state, and the
                        // using block disposes it if an exception leaves it open.
                        conn.Open();
                        cmd.ExecuteNonQuery();
                        cmd.Connection.Close();

                        successfulDelivery = true;
                    }
                }
            }
            catch (Exception ex)
            {
                failureException = ex;
                successfulDelivery = false;
            }
            finally
            {
                // Runs on both paths, so the engine always receives exactly one status per header,
                // all sharing the same outcome and exception message.
                SendStatus(notificationHeaders, successfulDelivery, body, failureException);
            }
        }

        /// <summary>
        /// Utility method to log the success and failure status of a collection 
        /// of notifications.
        /// </summary>
        private void SendStatus(NotificationHeaders[] notificationHeaders, bool successfulDelivery, string body, Exception failureException)
        {

            // Without a callback the statuses are never built and the outcome is discarded.
            if (null != notificationStatusCallback)
            {

                // Avoid multiple creation of the status array by initial sizing to the final required size
                ArrayList statusArrayList = new ArrayList(notificationHeaders.Length);
                string failureDescription;
                string failureData;

                if (null != failureException)
                {
                    failureDescription = failureException.Message;
                    // The whole message body is returned as failure data so the engine can retain
                    // what failed to deliver.
                    failureData = body;
                }
                else
                {
                    failureDescription = "";
                    failureData = "";
                }

                // One timestamp is taken for the entire batch, after processing finishes.
                DateTime statusReportTimestamp = DateTime.UtcNow; // time after notification is processed

                for (int i = 0; i < notificationHeaders.Length; i++)
                {
                    NotificationHeaders notification = notificationHeaders[i];

                    statusArrayList.Add(new NotificationStatus(notification.NotificationState,
                                                successfulDelivery,
                                                failureDescription,
                                                failureData,
                                                statusReportTimestamp));

                }

                // ArrayList.ToArray with a type yields an array castable to NotificationStatus[].
                notificationStatusCallback((NotificationStatus[])statusArrayList.ToArray(typeof(NotificationStatus)));
            }
        }

        /// <summary>
        /// Flush method, we don't do anything here.
        /// </summary>
        public void Flush()
        {
            return;
        }

        /// <summary>
        /// Close method, we don't do anything here.
        /// </summary>
        public void Close()
        {
            return;
        }

        #endregion

    }

}
