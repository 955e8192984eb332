/*
 * Bridges native callers to Azure Event Hubs and an IoT Hub device client through static functions
 * that take raw string pointers and return an int code. Most entry points clear the stored error,
 * run their work inside a try, and on exception store the HResult and message, returning that
 * code; GetLastDLLError then copies the stored state into caller buffers. Static fields hold the
 * shared state: config stores the Event Hubs connection string and path, connect builds a client
 * from them, and send_message uses that client, so config then connect must come before sending.
 * The IoT functions keep a separate device client created by iot_connect.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.Runtime.InteropServices;
using Microsoft.Azure.EventHubs;
using Microsoft.Azure.Devices.Client;

// e.g. TextPipe!Azure.config("{Connection String from Event Hubs Namespace}", "{Event Hub path/name}")
// e.g. TextPipe!Azure.send_message("test")

namespace TextPipeAzure
{
    class Azure
    {
        /// <summary>
        /// Zero means success; any other return is the HResult of the exception that was caught.
        /// </summary>
        private const int C_RETURN_OK = 0;

        private static string EhConnectionString = "{Event Hubs connection string}"; //the connection string to your Event Hubs Namespace
        private static string EhEntityPath = "{Event Hub path/name}"; //the path to your Event Hub

        /// <summary>
        /// Set by azure_connect and used by azure_SendMessageToEventHub, so it is null until a
        /// connect succeeds.
        /// </summary>
        static EventHubClient eventHubClient;

        /// <summary>
        /// Set by iot_connect; iot_send_message sends through it, so iot_connect has to run first.
        /// </summary>
        static DeviceClient IoTHubDeviceClient;

        /// <summary>
        /// Together with iLastError, this holds the outcome of the last entry point that cleared
        /// it, and it stays there until GetLastDLLError reads it.
        /// </summary>
        static string sLastErrorMessage = "";
        static int iLastError;

        #region Exported functions

        private static void InitLastError()
        {
            sLastErrorMessage = "";
            iLastError = C_RETURN_OK;
        }

        /// <summary>
        /// The exception's HResult becomes the value the entry points return.
        /// </summary>
        private static void SetLastError(Exception aEx)
        {
            iLastError = aEx.HResult;
            sLastErrorMessage = aEx.Message;
        }

        /// <summary>
        /// Exercises the error path: it returns the HResult of a SystemException and leaves that
        /// exception's message for GetLastDLLError.
        /// </summary>
        private static int TestException()
        {
        	InitLastError();
        	try
            {
               throw(new SystemException("Custom test exception :)"));
            }
            catch (Exception e)
            {
                SetLastError(e);
            }
            
            return iLastError;
        }

        /// <summary>
        /// aErrorMesgLen is in/out: on entry it is the buffer capacity in chars including the
        /// terminator, and on exit it is the chars copied plus one. For example, a capacity of 8
        /// with a 30-char message copies 7 chars, writes the terminator at byte 14 and stores 8.
        /// The stored error is not cleared here.
        /// </summary>
        private static void GetLastDLLError(IntPtr aErrorCode, IntPtr aErrorMsg, IntPtr aErrorMesgLen)
        {
            int iCharsCopied = Math.Min(Marshal.ReadInt32(aErrorMesgLen) - 1, sLastErrorMessage.Length);
            Marshal.Copy(sLastErrorMessage.ToCharArray(), 0, aErrorMsg, iCharsCopied);
            // Characters are UTF-16, so the two-byte terminator sits at byte offset iCharsCopied*2.
            Marshal.WriteInt16(aErrorMsg, iCharsCopied * 2, 0);
            Marshal.WriteInt32(aErrorMesgLen, iCharsCopied + 1);
            Marshal.WriteInt32(aErrorCode, iLastError);
        }

        /// <summary>
        /// Only stores the two strings; no connection is opened until connect runs.
        /// </summary>
        private static int config(IntPtr apConnectionString, IntPtr apEntityPath)
        {
        	InitLastError();
        	try
            {
                azure_config(Marshal.PtrToStringAuto(apConnectionString), Marshal.PtrToStringAuto(apEntityPath));
            }
            catch (Exception e)
            {
                SetLastError(e);
            }
            
            return iLastError;
        }

        private static int connect()
        {
        	InitLastError();
        	try
            {
                // Waited for, so that any exception it raises reaches this catch.
                azure_connect().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                SetLastError(e);
            }
            
            return iLastError;
        }

        private static int disconnect()
        {
        	InitLastError();
        	try
            {
                azure_disconnect().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                SetLastError(e);
            }
            
            return iLastError;
        }

        /// <summary>
        /// The send loop's task is not awaited, so this returns C_RETURN_OK before the sends
        /// finish, and failures inside the loop are recorded through SetLastError as they happen.
        /// </summary>
        private static int send_lots(int iMessagesToSend)
        {
	        azure_SendMessagesToEventHub(iMessagesToSend);
	        
	        return C_RETURN_OK;
        }
        
        /// <summary>
        /// Relies on eventHubClient from connect; the text goes out as UTF-8 bytes.
        /// </summary>
        private static int send_message(IntPtr apMessage)
        {
        	InitLastError();
        	try
            {
		        azure_SendMessageToEventHub(Marshal.PtrToStringAuto(apMessage)).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                SetLastError(e);
            }
            
	        return iLastError;
        }
        
        private static int iot_connect(IntPtr IoTHubConnection)
        {
        	InitLastError();
        	try
            {
                createIoTDeviceConnection(Marshal.PtrToStringAuto(IoTHubConnection)).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                SetLastError(e);
            }
            
            return iLastError;
        	
        }
        
        /// <summary>
        /// Any previous device client is closed before it is replaced, so only one is held at a
        /// time.
        /// </summary>
        static async Task createIoTDeviceConnection(string IoTHubConnection)
		{
            if (IoTHubDeviceClient != null)
            {
                await IoTHubDeviceClient.CloseAsync();
            }
            IoTHubDeviceClient = DeviceClient.CreateFromConnectionString(IoTHubConnection);
		}
        
        /// <summary>
        /// Returns C_RETURN_OK without doing anything when no device client exists.
        /// </summary>
        private static int iot_disconnect()
        {
        	InitLastError();
        	try
            {
                if (IoTHubDeviceClient != null)
                {    
	                IoTHubDeviceClient.CloseAsync().GetAwaiter().GetResult();
            	}
            }
            catch (Exception e)
            {
                SetLastError(e);
            }
            
            return iLastError;
        }
        
        private static int iot_send_message(IntPtr deviceId, IntPtr message)
        {
        	InitLastError();
        	byte[] data;
        	
        	try
            {
        		data = Encoding.UTF8.GetBytes(Marshal.PtrToStringAuto(message));
		        Message msg = new Message(data);

		        // The send is started and not awaited, so the returned code covers only errors
		        // raised before this point; if the send faults, the continuation records its error
		        // later.
		        IoTHubDeviceClient.SendEventAsync(msg).ContinueWith(t =>
		        {   
			        if (t.IsFaulted)
			        {
			       		SetLastError(t.Exception);
			        }
		        });
            }
            catch (Exception e)
            {
                SetLastError(e);
            }
            
            return iLastError;
        }

        #endregion

        /// <summary>
        /// An empty path is allowed: azure_connect then leaves any EntityPath from the connection
        /// string in place.
        /// </summary>
        private static void azure_config(string ConnectionString, string EntityPath)
        {
            EhConnectionString = ConnectionString;
            EhEntityPath = EntityPath;
        }

        /// <summary>
        /// Builds the client connection string from the stored values, closes any current client,
        /// then assigns the new one.
        /// </summary>
        private static async Task azure_connect()
        {
            var connectionStringBuilder = new EventHubsConnectionStringBuilder(EhConnectionString);
            
            if (!string.IsNullOrEmpty(EhEntityPath))
            {
                connectionStringBuilder.EntityPath = EhEntityPath;
            }

            await azure_disconnect();
            eventHubClient = EventHubClient.CreateFromConnectionString(connectionStringBuilder.ToString());
        }
        
        /// <summary>
        /// Closing does not clear the field; azure_connect assigns a new client afterwards.
        /// </summary>
        private static async Task azure_disconnect()
        {
	        if(eventHubClient != null)
            {   
		        await eventHubClient.CloseAsync();
            }
        }

        /// <summary>
        /// Sends "Message 0" through "Message n-1", waiting 10 ms after each one. A failed send is
        /// recorded and the loop goes on, and zero or a negative count sends nothing.
        /// </summary>
        static async Task azure_SendMessagesToEventHub(int numMessagesToSend)
        {
            for (var i = 0; i < numMessagesToSend; i++)
            {
                try
                {
                    var message = $"Message {i}";
                    await azure_SendMessageToEventHub(message);
                }
                catch (Exception Ex)
                {
                    SetLastError(Ex);
                }
                await Task.Delay(10);
            }

        }

        /// <summary>
        /// Depends on azure_connect having set eventHubClient.
        /// </summary>
        static async Task azure_SendMessageToEventHub(string message)
        {
            await eventHubClient.SendAsync(new EventData(Encoding.UTF8.GetBytes(message)));
        }
    }
}
