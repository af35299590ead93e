// Stand-in for the Crestron processor's SimplSharp console, error log, environment and start-up
// parameters: the members the parts call, answered from this machine.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }

    public static class ErrorLog
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void Notice(string format, params object[] args)
        {
            Console.WriteLine("Notice: " + (args == null || args.Length == 0 ? format : string.Format(format, args)));
        }
    }

    public enum eDevicePlatform
    {
        Appliance,
        Server
    }

    public enum eRuntimeEnvironment
    {
        SIMPL,
        SimplSharpPro
    }

    public enum eProgramStatusEventType
    {
        Stopping,
        Paused,
        Resumed
    }

    public delegate void ProgramStatusEventHandler(eProgramStatusEventType programEventType);

    /// <summary>A virtual processor on Linux: a server platform running SIMPL# Pro.</summary>
    public static class CrestronEnvironment
    {
        public static eDevicePlatform DevicePlatform => eDevicePlatform.Server;

        public static eRuntimeEnvironment RuntimeEnvironment => eRuntimeEnvironment.SimplSharpPro;

        public static event ProgramStatusEventHandler ProgramStatusEventHandler;
    }

    /// <summary>The room and prompt the host starts a program with: CRESTRON_ROOM_ID and CRESTRON_PROMPT.</summary>
    public static class InitialParametersClass
    {
        public static string RoomId => Environment.GetEnvironmentVariable("CRESTRON_ROOM_ID") ?? "1";

        public static string ControllerPromptName => Environment.GetEnvironmentVariable("CRESTRON_PROMPT") ?? Environment.MachineName;
    }

    public class CCriticalSection
    {
    }
}
