/*
 * Stand-in for the BelvaZoSvc Windows service, which is not part of this code.
 * It answers the client's IPC commands from what the client sent, kept in memory:
 * no server, no BitLocker and no antivirus query behind it.
 *
 * BelvaZoSvc.exe [--antivirus NAME] [--prompt FILE]
 *   NAME  antivirus name returned for 1004 (empty when not given)
 *   FILE  prompt JSON returned for 1007 (default: prompt.json beside the program)
 */
using System;
using System.IO;
using System.IO.Pipes;
using BelvaZo;
using Message = BelvaZo.IPC.Message;

namespace BelvaZoSvc
{
    class Program
    {
        // Same name as the private one in IPC
        private const string IPC_PIPE_NAME = "com.belvazo.windows.ipc.1967202821";

        // Email the device is registered to, null until registered
        static string registeredEmail = null;

        // BitLocker info last saved by the client
        static string wdePIN = null;
        static string wdeEmail = null;

        static string antivirusName = "";
        static string promptFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prompt.json");

        static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--antivirus")
                {
                    antivirusName = args[i + 1];
                }
                else if (args[i] == "--prompt")
                {
                    promptFile = args[i + 1];
                }
            }

            // PipeSecurity is refused by Mono on Linux, so no IPC(true) here
            var pipe = new NamedPipeServerStream(IPC_PIPE_NAME, PipeDirection.InOut, 1);
            Console.WriteLine("BelvaZoSvc stand-in listening");
            while (true)
            {
                pipe.WaitForConnection();
                try
                {
                    string line = new StreamReader(pipe).ReadLine();
                    Message msg = Message.StringToMessage(line);
                    Console.WriteLine("Request: " + msg.GetSafeLogStr());

                    PopulateResponse(msg);
                    Console.WriteLine(msg.FormatResponse());

                    var sw = new StreamWriter(pipe);
                    sw.WriteLine(Message.MessageToString(msg));
                    sw.Flush();
                }
                catch (IOException e)
                {
                    // Client closed the connection, or the prompt file could not be read
                    Console.WriteLine("Discarding request: " + e.Message);
                }
                finally
                {
                    pipe.Disconnect();
                }
            }
        }

        static void PopulateResponse(Message msg)
        {
            string[] args = msg.cmdArgs ?? new string[0];
            switch (msg.cmd)
            {
                case IPC.IPC_CMD_ISREGISTERED:
                    msg.PopulateResponse(registeredEmail == null ? Constants.ERR_NOTEXIST : Constants.OK);
                    break;

                case IPC.IPC_CMD_REGISTER:
                    if (args.Length < 1 || string.IsNullOrEmpty(args[0]))
                    {
                        msg.PopulateResponse(Constants.ERR_INVALIDPARAM, "Missing email address");
                        break;
                    }
                    registeredEmail = args[0];
                    msg.PopulateResponse(Constants.OK);
                    break;

                case IPC.IPC_CMD_GETSVCSTATUS:
                    string status = registeredEmail == null ? "Device is not registered." : "Device is registered to " + registeredEmail + ".";
                    status += wdePIN == null ? " No BitLocker info saved." : " BitLocker info saved (recovery email: " + wdeEmail + ").";
                    msg.PopulateResponse(Constants.OK, status);
                    break;

                case IPC.IPC_ANTIVIRUS_NAME:
                    msg.PopulateResponse(Constants.OK, antivirusName);
                    break;

                case IPC.IPC_ANTIVIRUS_HELP:
                    msg.PopulateResponse(Constants.OK);
                    break;

                case IPC.IPC_CMD_WDE_INFO:
                    if (args.Length < 2)
                    {
                        msg.PopulateResponse(Constants.ERR_INVALIDPARAM, "Expected PIN and email");
                        break;
                    }
                    wdePIN = args[0];
                    wdeEmail = args[1];
                    msg.PopulateResponse(Constants.OK);
                    break;

                case IPC.IPC_CMD_GET_PROMPT_INFO:
                    // JSON holds no raw line breaks inside its strings, so joining the lines keeps it valid
                    msg.PopulateResponse(Constants.OK, string.Join(" ", File.ReadAllLines(promptFile)));
                    break;

                default:
                    msg.PopulateResponse(Constants.ERR_INVALIDPARAM, "Unknown command");
                    break;
            }
        }
    }
}
