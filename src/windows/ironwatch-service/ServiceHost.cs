/*
 * Runs a Python process as a Windows service and ties the service's lifetime to it. OnStart reads
 * a JSON file to build and launch the process, and fails if the process exits within 1.5 seconds.
 * After that, an unexpected exit ends the host with code 1. OnStop asks the process to stop
 * through an optional stop file, then kills the process tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Web.Script.Serialization;
public class IronWatchService : ServiceBase
{
    private Process child;
    private string config;
    private string stopFile;
    public IronWatchService(string name, string file)
    {
        ServiceName = name;
        config = file;
        CanStop = true;
        AutoLog = true;
    }
    protected override void OnStart(string[] args)
    {
        // The python, arguments, working_directory and environment keys are required. If one is
        // missing, the lookup throws and the start fails.
        var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(config));
        var info = new ProcessStartInfo((string)data["python"], (string)data["arguments"]);
        info.WorkingDirectory = (string)data["working_directory"];
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        foreach (var item in (Dictionary<string, object>)data["environment"]) info.EnvironmentVariables[item.Key] = Convert.ToString(item.Value);
        if (data.ContainsKey("stop_file")) stopFile = (string)data["stop_file"];
        child = Process.Start(info);
        // WaitForExit returning true within 1500 ms means the child has already exited.
        if (child == null || child.WaitForExit(1500)) throw new Exception("IronWatch process did not stay running");
        child.EnableRaisingEvents = true;
        child.Exited += delegate { if (child.HasExited) Environment.Exit(1); };
    }
    protected override void OnStop()
    {
        if (child == null || child.HasExited) return;
        // Turned off first so that a deliberate shutdown doesn't trigger the Exited handler's
        // Environment.Exit.
        child.EnableRaisingEvents = false;
        if (stopFile != null)
        {
            File.WriteAllText(stopFile, "stop");
            // The 60 s request covers the 55 s wait below.
            try { RequestAdditionalTime(60000); } catch (NotImplementedException) { }
            if (child.WaitForExit(55000)) return;
        }
        // Runs when there is no stop file or the process doesn't exit in time. /T /F forcibly ends
        // the child and all its descendants.
        var stop = new ProcessStartInfo("taskkill.exe", "/PID " + child.Id + " /T /F");
        stop.UseShellExecute = false;
        stop.CreateNoWindow = true;
        Process.Start(stop).WaitForExit(15000);
        child.WaitForExit(5000);
    }
    public static void Main(string[] args)
    {
        if (args.Length != 2) throw new Exception("Expected fixed service name and configuration file");
        ServiceBase.Run(new IronWatchService(args[0], args[1]));
    }
}
