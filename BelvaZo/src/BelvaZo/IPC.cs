using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading.Tasks;

namespace BelvaZo
{
    /*
     * Inter process communication support
     * Aegis Service listens for a client (windows settings)
     */
    public class IPC
    {
        public const int IPC_CMD_GETSVCSTATUS = 1001;
        public const int IPC_CMD_ISREGISTERED = 1002;
        public const int IPC_CMD_REGISTER = 1003;
        public const int IPC_ANTIVIRUS_NAME = 1004;
        public const int IPC_ANTIVIRUS_HELP = 1005;
        public const int IPC_CMD_WDE_INFO = 1006;
        public const int IPC_CMD_GET_PROMPT_INFO = 1007;

        private const string IPC_PIPE_NAME = "com.belvazo.windows.ipc.1967202821";

        public delegate void LoggerCallback(string msg);

        // instance stuff below
        private bool _isServer;
        public bool IsServer { get => _isServer; }

        private LoggerCallback loggerCallback;

        public IPC(bool isServer, LoggerCallback loggerCB = null)
        {
            _isServer = isServer;
            loggerCallback = loggerCB;
            if (_isServer)
            {
                // setup pipes for read/write
                System.IO.Pipes.PipeSecurity ps = new System.IO.Pipes.PipeSecurity();
                System.Security.Principal.SecurityIdentifier si = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);
                ps.SetAccessRule(new System.IO.Pipes.PipeAccessRule(si, System.IO.Pipes.PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
                serverPipe = new NamedPipeServerStream(IPC_PIPE_NAME, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, ps);

                // Posts a task to listen for the next connection
                _serverListenTask = GetNextMessage(serverPipe);
            }
        }

        public void Close()
        {
            if (serverPipe != null)
            {
                serverPipe.Close();
            }
        }

        //
        // ---------------------------------------------------
        // s e r v e r   m e t h o d s   b e l o w . . . .
        // ---------------------------------------------------
        //

        private System.IO.Pipes.NamedPipeServerStream serverPipe;
        private Task<Message> _serverListenTask;

        private void Log(string msg)
        {
            loggerCallback?.Invoke(msg);
        }

        /*
         * Waits for the client to write a message and disconnect
         * If disconnect is not done, the message may not ever be read
         */
        private async Task<Message> GetNextMessage(System.IO.Pipes.NamedPipeServerStream stream)
        {
            // wait for client to connect
            await Task.Factory.FromAsync(
                (cb, state) => stream.BeginWaitForConnection(cb, state),
                (ar) => stream.EndWaitForConnection(ar),
                null);

            // client connected; read the message
            var sr = new System.IO.StreamReader(stream);

            // end of stream gets null string, in which, we send  null message
            string s = await sr.ReadLineAsync();
            if (s == null)
            {
                return null;
            }
            return Message.StringToMessage(s);
        }

        // test stream was opened before invoking this method; allows overloading by stream type
        private void SerializeMessageToStream(Message msg, System.IO.Pipes.PipeStream stream)
        {
            var sw = new System.IO.StreamWriter(stream);
            sw.WriteLine(Message.MessageToString(msg));
            sw.Flush();
        }

        // wait up to timeout milliseconds for next connection and message
        // return null if timeout expires
        public Message server_Poll(int timeout, bool waitOnEventFirst = true)
        {
            List<Task> waitTasks = new List<Task>();
            waitTasks.Add(Task.Delay(TimeSpan.FromMilliseconds(timeout)));
            if (_serverListenTask != null)
            {
                waitTasks.Add(_serverListenTask);
            }

            // wait for timeout or _serverListenTask to complete
            // if timeout waits first ret = 0
            int ret = Task.WaitAny(waitTasks.ToArray());
            if (ret == 0)
            {
                return null;
            }

            // requested message read from client
            Message msg = _serverListenTask.Result;

            _serverListenTask = null; // server now responds to this request with PostResponse; reset values for next one
            if (msg == null)
            {                                      // client closed without a request; nothing to respond to, so listen for the next one
                serverPipe.Disconnect();
                _serverListenTask = GetNextMessage(serverPipe);
            }
            
            return msg;
        }

        public void server_PostResponse(Message msg)
        {
            try
            {
                SerializeMessageToStream(msg, serverPipe);
            } catch (System.IO.IOException)
            {
                // nothing else we can do; client may have closed stream
                System.Console.WriteLine(String.Format("Discarding message response {0}; client closed connection", msg.responseCode));
            }
            finally
            {
                serverPipe.Disconnect();                          // disconnect; stream is only good for one use
            }
            if (_serverListenTask == null)
            {                                      // if nothing is queued then queue it (needed if poll waitOnEventFirst = true)
                _serverListenTask = GetNextMessage(serverPipe);     // start listening for a new message; caller must repsond so _serverListenTask != null
            }
        }

        //
        // ---------------------------------------------------
        // c l i e n t   m e t h o d s   b e l o w . . . .
        // ---------------------------------------------------
        //
        [Serializable]
        public class Message
        {
            // cmd= responseCode
            //    ;cmdArgs...=...
            //        ;responseArgs...
            public int cmd;
            public String[] cmdArgs;
            public String[] responseArgs;
            public int responseCode = Constants.UNINITIALIZED; // this can have a negative range

            // Constructor for creating a message to send for cmds that don't need args
            public Message()
            {

            }

            // Constructor for creating a message to send for cmds that need args
            public Message(int cmdVal, String[] args = null)
            {
                cmd = cmdVal;
                cmdArgs = args;
            }

            // String representation, typically for logging, but password data may be masked so as not to be cached in the log
            // special cases may need added in the future when more IPC commands are available
            public string GetSafeLogStr()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(cmd);
                sb.Append(";");

                /* masks the password data as the first element of the cmdArgs array */
                if (cmdArgs != null)
                {
                    for (int i = 0; i < cmdArgs.Length; i++)
                    {
                        sb.Append(i > 0 ? ", " : " ");
                        if (cmd == IPC_CMD_WDE_INFO && i == 0) // mask passphrase
                        {
                            sb.Append("XXXXX");
                        }
                        else
                        {
                            sb.Append(cmdArgs[i]);
                        }

                    }
                }
                return sb.ToString();
            }

            public void PopulateResponse(int code, String[] args = null)
            {
                responseCode = code;
                responseArgs = args;
            }

            public void PopulateResponse(int code, String arg)
            {
                PopulateResponse(code, new String[] { arg });
            }

            /* 
             * Returns response argument string if error code is less than 0, otherwise null string
             */
            public string FormatError()
            {
                if (responseCode >= 0)
                    return null;

                var sb = new System.Text.StringBuilder(100);
                sb.Append(String.Format("Error {0}", responseCode));
                string s = GetResponseArg0();
                if (!String.IsNullOrEmpty(s))
                {
                    sb.Append(": " + s);
                }

                return sb.ToString();
            }

            public string FormatResponse()
            {
                var sb = new System.Text.StringBuilder(100);
                sb.Append(string.Format("Response code: {0}", responseCode));
                if (responseArgs != null && responseArgs.Length > 0)
                {
                    sb.Append(": " + String.Join(" ", responseArgs));
                }

                return sb.ToString();
            }

            /*
             * Convenience method to return first responseArg string, or given default
             */
            public string GetResponseArg0(string dflt = null)
            {
                if (responseArgs != null && responseArgs.Length > 0 && !String.IsNullOrEmpty(responseArgs[0]))
                {
                    return responseArgs[0];
                }
                return dflt;
            }

            public static Message StringToMessage(string rawMsg)
            {
                var ret = new Message();
                if (String.IsNullOrEmpty(rawMsg))
                {
                    return ret;
                }

                string[] msgs = rawMsg.Split('=');
                if ((msgs == null) || (msgs.Length != 2))
                {
                    return ret;
                }

                string[] strs = Array.ConvertAll(msgs[0].Split(';'), UnescapeArg);
                if (strs.Length > 0 && !Int32.TryParse(strs[0], out ret.cmd))
                {
                    return new Message();
                }
                if (strs.Length > 1)
                {
                    ret.cmdArgs = new string[strs.Length - 1];
                    System.Array.Copy(strs, 1, ret.cmdArgs, 0, ret.cmdArgs.Length);
                }

                strs = Array.ConvertAll(msgs[1].Split(';'), UnescapeArg);
                if (strs.Length > 0 && !Int32.TryParse(strs[0], out ret.responseCode))
                {
                    return new Message();
                }
                if (strs.Length > 1)
                {
                    ret.responseArgs = new string[strs.Length - 1];
                    System.Array.Copy(strs, 1, ret.responseArgs, 0, ret.responseArgs.Length);
                }
                return ret;
            }

            public static string MessageToString(Message msg)
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(msg.cmd);
                if (msg.cmdArgs != null && msg.cmdArgs.Length > 0)
                {
                    sb.Append(";" + string.Join(";", Array.ConvertAll(msg.cmdArgs, EscapeArg)));
                }
                sb.Append("=");
                sb.Append(msg.responseCode);
                if (msg.responseArgs != null && msg.responseArgs.Length > 0)
                {
                    sb.Append(";" + string.Join(";", Array.ConvertAll(msg.responseArgs, EscapeArg)));
                }
                return sb.ToString();
            }

            // '=' and ';' separate the parts of the line, so arguments carry them (and the '%' escape itself) escaped
            private static string EscapeArg(string arg)
            {
                return arg?.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");
            }

            private static string UnescapeArg(string arg)
            {
                return arg.Replace("%3D", "=").Replace("%3B", ";").Replace("%25", "%");
            }
            
        }

        // client sends message to server
        // reads response from server, then reads response message from stream
        public Message client_DoRoundTrip(Message msg, int timeout = 1500)
        {
            NamedPipeClientStream client = new NamedPipeClientStream(".", IPC_PIPE_NAME, PipeDirection.InOut);
            try
            {
                client.Connect(timeout);
                SerializeMessageToStream(msg, client);

                // wait to read a message
                var sr = new System.IO.StreamReader(client);
                string s = sr.ReadLine();
                return Message.StringToMessage(s);
            } catch (System.TimeoutException)
            {
            } catch (System.IO.IOException)
            {
            }
            finally
            {
                client.Dispose();
            }
            return null;
        }

        private const int constTimeout = 30000;

        public async Task<Message> client_DoRoundTripAsync(Message msg, int timeout = constTimeout)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", IPC_PIPE_NAME, PipeDirection.InOut))
            {
                try
                {
                    await client.ConnectAsync(timeout);
                }
                catch (System.TimeoutException)
                {
                    return null;
                }
                SerializeMessageToStream(msg, client);

                // wait to read a message
                var sr = new System.IO.StreamReader(client);
                string s = await sr.ReadLineAsync();
                return Message.StringToMessage(s);
            }
        }

        // Creates an IPC Message before using above async client method
        public async Task<Message> client_DoRoundTripAsync(int cmd, string[] args = null, int timeout = constTimeout)
        {
            return await client_DoRoundTripAsync(new Message(cmd, args), timeout);
        }
    }
}
