/*
 * Accepts TCP connections on a local port and answers one text command per connection.
 * StartListening runs on MainForm's listener thread and keeps one BeginAccept pending at a time,
 * waiting on allDone until AcceptCallback signals. Each accepted socket gets its own StateObject.
 * ReadCallback appends decoded UTF-8 text until a "~" appears, then ExecuteNetworkCommand parses
 * the "cmd:" request and calls MainForm through Program.GetMainForm. Send returns the reply
 * followed by "~", and SendCallback then shuts the socket down, so a client opens a new connection
 * for each command.
 */
using CamManager.model;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CamManager.network
{
    public class AsynchronousSocketListener
    {

        // Thread signal.  
        public static ManualResetEvent allDone = new ManualResetEvent(false);

        private const string LOCALHOST = "localhost";
        /// <summary>
        /// This port is used when the "port" app setting is missing, empty or not a valid integer.
        /// </summary>
        private const int DEFAULT_PORT = 15000;
        /// <summary>
        /// Marks the end of a message in both directions. Any "~" in the buffered text counts as
        /// the end, and every "~" is stripped before parsing.
        /// </summary>
        private const string END_OF_TRANSMISSION_SUFFIX = "~";

        private static int listenerPort;

        public static void StartListening()
        {
            string port = ConfigurationManager.AppSettings["port"];
            if (String.IsNullOrEmpty(port))
            {
                listenerPort = DEFAULT_PORT;
            }
            else
            {
                try
                {
                    listenerPort = Int32.Parse(port);
                }
                catch
                {
                    listenerPort = DEFAULT_PORT;
                }
            }

            // Establish the local endpoint for the socket.  
            IPHostEntry ipHostInfo = Dns.GetHostEntry(LOCALHOST);
            IPAddress ipAddress = null;

            // The loop does not stop at the first match, so the last IPv4 address in the list
            // wins. If there is none, the first address of any family is used.
            for (int i = 0; i < ipHostInfo.AddressList.Length; i++)
            {
                if (ipHostInfo.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    ipAddress = ipHostInfo.AddressList[i];
                }
            }
            if (null == ipAddress)
            {
                ipAddress = ipHostInfo.AddressList[0];
            }
            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, listenerPort);

            // Create a TCP/IP socket.  
            Socket listener = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            // Bind the socket to the local endpoint and listen for incoming connections.  
            try
            {
                listener.Bind(localEndPoint);
                listener.Listen(100);

                // Only one accept is outstanding at a time: allDone is reset before BeginAccept
                // and awaited after it. The loop ends only through an exception, such as Bind
                // failing because the port is taken; that exception is logged and the listener is
                // closed.
                while (true)
                {
                    // Set the event to nonsignaled state.  
                    allDone.Reset();

                    // Start an asynchronous socket to listen for connections.  
                    listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);

                    // Wait until a connection is made before continuing.  
                    allDone.WaitOne();
                }

            }
            catch (Exception e)
            {
                Utils.LogToFile(e.StackTrace);
                listener.Close();
            }

        }

        public static void AcceptCallback(IAsyncResult ar)
        {
            // Signal the main thread to continue.  
            try
            {
                // Signalling first lets the listener post the next accept while this connection is
                // still being handled.
                allDone.Set();
                // EndAccept and the first BeginReceive run on a new thread for each connection.
                new Thread(
                    new ThreadStart(() =>
                        {
                            try
                            {
                                // Get the socket that handles the client request.  
                                Socket listener = (Socket)ar.AsyncState;
                                Socket handler = listener.EndAccept(ar);

                                // Create the state object.  
                                StateObject state = new StateObject();
                                state.workSocket = handler;
                                handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                                    new AsyncCallback(ReadCallback), state);
                            }
                            catch (Exception e)
                            {
                                Utils.LogToFile(e.ToString());
                            }
                        })).Start();
            }
            catch(Exception e)
            {
                Utils.LogToFile(e.StackTrace);
            }
            
        }

        /// <summary>
        /// Runs once per completed receive. Zero bytes means the peer closed, and the socket is
        /// closed without a reply. Otherwise the decoded text is appended to state.sb and another
        /// receive is posted into the same buffer until the terminator shows up. Any exception,
        /// including a FormatException from a malformed Guid inside ExecuteNetworkCommand, is
        /// logged and the socket is closed without sending anything.
        /// </summary>
        public static void ReadCallback(IAsyncResult ar)
        {
            String content = String.Empty;
            try
            {
                // Retrieve the state object and the handler socket  
                // from the asynchronous state object.  
                StateObject state = (StateObject)ar.AsyncState;
                Socket handler = state.workSocket;

                // Read data from the client socket.   
                int bytesRead = handler.EndReceive(ar);

                if (bytesRead > 0)
                {
                    // There  might be more data, so store the data received so far.  
                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytesRead)];
                    state.sb.Append(chars, 0, state.decoder.GetChars(
                        state.buffer, 0, bytesRead, chars, 0));

                    // Check for end-of-file tag. If it is not there, read   
                    // more data.  
                    content = state.sb.ToString();
                    if (content.IndexOf(END_OF_TRANSMISSION_SUFFIX) > -1)
                    {
                        // All the data has been read from the   
                        // client. Execute the command.  
                        Utils.LogToFile("Read " + content.Length + " bytes from socket.");
                        // Send the response to the client.
                        string response = ExecuteNetworkCommand(content);
                        Utils.LogToFile(response);
                        Send(handler, response);
                    }
                    else
                    {
                        // Not all data received. Get more.  
                        handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                        new AsyncCallback(ReadCallback), state);
                    }
                }
                else
                {
                    handler.Close();
                }
            }
            catch(Exception e)
            {
                Utils.LogToFile(e.ToString());
                ((StateObject)ar.AsyncState).workSocket.Close();
            }
        }

        /// <summary>
        /// Appends the terminator, encodes the reply as UTF-8 and starts an asynchronous send. If
        /// the send cannot start, the socket is closed.
        /// </summary>
        private static void Send(Socket handler, String data)
        {
            try
            {
                // Convert the string data to byte data using UTF-8 encoding.  
                byte[] byteData = Encoding.UTF8.GetBytes(data + END_OF_TRANSMISSION_SUFFIX);

                // Begin sending the data to the remote device.  
                handler.BeginSend(byteData, 0, byteData.Length, 0,
                    new AsyncCallback(SendCallback), handler);
            }
            catch(Exception e)
            {
                Utils.LogToFile(e.ToString());
                handler.Close();
            }
        }
          
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                int bytesSent = handler.EndSend(ar);
                Utils.LogToFile("Sent " + bytesSent + " bytes to client.");

                // Shutting down both directions after the single reply ends the connection. Later
                // commands need a new connection.
                handler.Shutdown(SocketShutdown.Both);
                handler.Close();
            }
            catch(Exception e)
            {
                Utils.LogToFile(e.ToString());
                ((Socket)ar.AsyncState).Close();
            }
        }


        /// <summary>
        /// Removes every Environment.NewLine sequence and every "~" from the text, then requires
        /// the "cmd:" header and dispatches on the next prefix. The result is the text to send
        /// back: "ok:" plus an id, a status or nothing, or "error:wrong protocol" for unknown or
        /// badly shaped requests.
        /// </summary>
        private static string ExecuteNetworkCommand(string cmd)
        {
            cmd = cmd.Replace(Environment.NewLine, "");
            cmd = cmd.Replace(END_OF_TRANSMISSION_SUFFIX, "");
            if (!cmd.StartsWith(Utils.NETWORK_COMMAND_HEADER))
            {
                return Utils.NETWORK_COMMAND_WRONG_PROTO;
            }
            cmd = cmd.Substring(Utils.NETWORK_COMMAND_HEADER.Length);
            // "create-direct:" and "create:" already differ at their seventh character, so neither
            // prefix matches the other command's text.
            if (cmd.StartsWith(Utils.NETWORK_COMMAND_CREATE_DIRECT))
            {
                cmd = cmd.Substring(Utils.NETWORK_COMMAND_CREATE_DIRECT.Length);
                string[] parts = cmd.Split(new char[] { ':' });
                CameraDTO cam = new CameraDTO();
                // At least four parts are needed: id, name and a URL that contained at least one
                // colon. This form has no credential fields.
                if (4 > parts.Length)
                {
                    return Utils.NETWORK_COMMAND_WRONG_PROTO;
                }                
                cam.id = new Guid(parts[0]);
                cam.name = parts[1];
                for (int i = 2; i < parts.Length; i++)
                {
                    cam.url = cam.url + parts[i] + ":";
                }
                // Drops the trailing colon that the loop adds after the last part.
                cam.url = cam.url.Substring(0, cam.url.Length - 1);
                Program.GetMainForm().EnqueueCamera(cam);
                // Guid.ToString uses the hyphenated lowercase form, so the echoed id may differ in
                // format from the one sent.
                return Utils.NETWORK_COMMAND_OK + cam.id;
            }
            else if (cmd.StartsWith(Utils.NETWORK_COMMAND_CREATE))
            {
                cmd = cmd.Substring(Utils.NETWORK_COMMAND_CREATE.Length);
                string[] parts = cmd.Split(new char[] { ':' });
                CameraDTO cam = new CameraDTO();
                switch (parts.Length)// camera with RTSP authentication ~ 6  or without ~ 4
                {
                    case 0:
                        return Utils.NETWORK_COMMAND_WRONG_PROTO;
                    case 4:
                        cam.id = new Guid(parts[0]);
                        cam.name = parts[1];
                        cam.url = parts[2] + ":" + parts[3];
                        break;
                    case 6:
                        cam.id = new Guid(parts[0]);
                        cam.name = parts[1];
                        cam.username = parts[2];
                        cam.password = parts[3];
                        cam.url = parts[4] + ":" + parts[5];
                        break;
                    default:
                        return Utils.NETWORK_COMMAND_WRONG_PROTO;
                }
                Program.GetMainForm().EnqueueCamera(cam);
                return Utils.NETWORK_COMMAND_OK + cam.id;
            }
            else if (cmd.StartsWith(Utils.NETWORK_COMMAND_STOP))
            {
                // Replace removes every "stop:" in the remainder, and what is left must parse as a
                // Guid. The reply echoes that text as sent, and an unknown id still gets "ok:".
                cmd = cmd.Replace(Utils.NETWORK_COMMAND_STOP, "");
                Program.GetMainForm().DequeueCamera(new Guid(cmd));
                return Utils.NETWORK_COMMAND_OK + cmd;
            }
            else if (cmd.StartsWith(Utils.NETWORK_COMMAND_FOCUS))
            {
                cmd = cmd.Replace(Utils.NETWORK_COMMAND_FOCUS, "");
                Program.GetMainForm().RequestFocus(new Guid(cmd));
                return Utils.NETWORK_COMMAND_OK + cmd;
            }
            else if (cmd.StartsWith(Utils.NETWORK_COMMAND_STATUS))
            {
                cmd = cmd.Replace(Utils.NETWORK_COMMAND_STATUS, "");
                string ret = Program.GetMainForm().RequestStatus(new Guid(cmd));
                // For an ERROR status the reply is "error:wrong protocolERROR:<message>" with no
                // separator. Every other status is sent as "ok:RUNNING", "ok:STOPPED" or
                // "ok:NO_SUCH_CAMERA".
                if (ret.ToLower().Contains("error"))
                    return Utils.NETWORK_COMMAND_WRONG_PROTO + ret;
                return Utils.NETWORK_COMMAND_OK + ret;
            }
            else if (cmd.StartsWith(Utils.NETWORK_COMMAND_SHUT))
            {
                // StopAll blocks until the players and the main form have been closed, and only
                // then is "ok:" returned. Any text after "shutdown" is ignored.
                Program.GetMainForm().StopAll();
                return Utils.NETWORK_COMMAND_OK;
            }
            return Utils.NETWORK_COMMAND_WRONG_PROTO;
        }
    }

    /// <summary>
    /// Receive state for one connection. A new instance is created for each accepted socket and
    /// passed as AsyncState from one receive to the next.
    /// </summary>
    public class StateObject
    {
        // Client socket.  
        public Socket workSocket = null;
        // Size of receive buffer.  
        public const int BufferSize = 1024;
        // Receive buffer.  
        public byte[] buffer = new byte[BufferSize];
        // Received data string.  
        public StringBuilder sb = new StringBuilder();
        // Decoder that keeps a character split across two receives.  
        public Decoder decoder = Encoding.UTF8.GetDecoder();
    }
}
