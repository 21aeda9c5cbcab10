// Stand-in for the game client, which is a host program and is not rebuilt here: built into the release as
// Conquer.exe, it takes the launcher's authorization over the pipe named in GENESIS_LAUNCH_PIPE and answers "OK".
using System;
using System.IO.Pipes;

static class GameClient
{
    static int Main(string[] args)
    {
        string pipeName = Environment.GetEnvironmentVariable("GENESIS_LAUNCH_PIPE");
        if (Array.IndexOf(args, "--genesis") < 0 || string.IsNullOrEmpty(pipeName))
        {
            Console.Error.WriteLine("Start the game from the Genesis launcher.");
            return 1;
        }
        using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
        {
            pipe.Connect(20000);
            byte[] authorization = new byte[4096];
            int received = pipe.Read(authorization, 0, authorization.Length);
            pipe.Write(new[] { (byte)'O', (byte)'K' }, 0, 2); pipe.Flush();
            Console.WriteLine("Received " + received + " bytes from the launcher.");
        }
        return 0;
    }
}
