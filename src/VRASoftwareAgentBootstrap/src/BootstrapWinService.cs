/*
 * Launches PowerShell on a bootstrap script as a Windows service and writes the script's output to
 * the log. OnStart starts a worker thread that runs the script and waits for it to exit. OnStop
 * kills the script if it is still running and then joins that worker. The proc and worker fields
 * are how the two threads reach each other. RunStandAlone drives the same OnStart from a console.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using log4net;
using System.ComponentModel;
using System.IO;

namespace EvteTo.Darwin.BootstrapWin
{
/// <summary>
/// Bootstrap service process that kicks off a powershell process by passing it a ps1 script as an argument.
/// </summary>
public class BootstrapWinService : ServiceBase
{
    private const int INCREASED_TIME_FOR_SERVICE_STARTUP = 300000; // milliseconds

    private const string VMWAPPD_AGENT_BOOTSTRAP_LOG_DIRECTORY = @"opt\evteto-appdirector\agent\logs";
    private const string POWERSHELL_EXE = "powershell.exe";
    private const string POWERSHELL_ARG = "-ExecutionPolicy Remotesigned ";
    private const string VMWAPPD_AGENT_BOOTSTRAP_SCRIPT = @"opt\evteto-appdirector\agent-bootstrap\agent_bootstrap.ps1";

    private static ILog log;

    private bool runStandalone = false;

    private Thread worker;

    private Process proc;

    private System.ComponentModel.IContainer components = null;

    public BootstrapWinService()
    {
        InitializeComponent();
    }

    private static void InitializeLog()
    {
        log = BootstrapLogManager.GetLogger(typeof(BootstrapWinService));
    }

    // start service
    protected override void OnStart(string[] args)
    {
        // Extra start time is only asked for when the service control manager is starting the
        // service, not in standalone runs.
        if (!runStandalone)
        {
            // request more time before windows timeout on slow systems
            RequestAdditionalTime(INCREASED_TIME_FOR_SERVICE_STARTUP);
        }

        // The first GetLogger call configures log4net from the application config through
        // BootstrapLogManager.
        InitializeLog();

        log.Info("Starting service.");

        // The script runs on its own thread so that OnStart can return while PowerShell is still
        // working. Standalone mode then joins that thread, so the console process stays alive
        // until the script ends.
        worker = new Thread(Run);
        worker.Start();

        if (runStandalone)
        {
            // for debugging
            log.Info("Waiting for worker to finish ...");
            worker.Join();
            log.Info("Worker has finished.");
        }
    }

    private void proc_logCallBack(object sender, DataReceivedEventArgs e)
    {
        // Each redirected line from both stdout and stderr arrives here and goes to the same info
        // log.
        if (e != null)
        {
            log.Info(e.Data);
        }
    }

    private void LaunchProcess(string fileName, string arguments)
    {
        proc = new Process();
        proc.StartInfo.FileName = fileName;
        proc.StartInfo.Arguments = arguments;
        proc.StartInfo.RedirectStandardOutput = true;
        proc.StartInfo.RedirectStandardError = true;
        proc.StartInfo.UseShellExecute = false;
        // The working directory is the log directory under the root of the drive that holds the
        // system directory. For example, C:\Windows\System32 gives the root C:\, and the relative
        // log path is appended to it.
        proc.StartInfo.WorkingDirectory = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), VMWAPPD_AGENT_BOOTSTRAP_LOG_DIRECTORY);

        proc.EnableRaisingEvents = true;
        proc.ErrorDataReceived += new DataReceivedEventHandler(proc_logCallBack);
        proc.OutputDataReceived += new DataReceivedEventHandler(proc_logCallBack);

        proc.Start();
        proc.BeginErrorReadLine();
        proc.BeginOutputReadLine();
        proc.WaitForExit();

        log.Info("Process exited with code " + proc.ExitCode);
    }

    private void Run()
    {
        try
        {
            // The script path is built the same way, under the system drive root. The argument
            // constant ends with a space, so the path follows it as the next argument.
            String psScriptPath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), VMWAPPD_AGENT_BOOTSTRAP_SCRIPT);

            LaunchProcess(POWERSHELL_EXE, POWERSHELL_ARG + psScriptPath);
        }
        catch(Exception e)
        {
            // Errors are only logged; the worker ends, and the service stays up without the
            // script.
            log.Error("Exception encountered: " + e.Message);
        }
    }

    // stop service
    protected override void OnStop()
    {
        log.Info("Stopping service.");

        if (worker != null)
        {
            log.Info("Waiting for worker to finish ...");

            // Killing the script makes WaitForExit in LaunchProcess return, so the Join below does
            // not wait for the whole script to finish.
            if (proc != null && !proc.HasExited)
            {
                proc.Kill();
            }

            worker.Join();
            log.Info("Worker has finished.");
        }
    }

    // shutdown service
    protected override void OnShutdown()
    {
        log.Info("Shutting down service.");
        base.OnShutdown();
    }

    // run console based on command line argument (for debug)
    public int RunStandAlone(string[] args)
    {
        runStandalone = true;

        OnStart(args);

        return 0;
    }

    protected override void Dispose(bool disposing)
    {
        if(disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// CanShutdown makes the service control manager call OnShutdown when the system shuts down.
    /// </summary>
    private void InitializeComponent()
    {
        this.ServiceName = "vRASoftwareAgentBootstrap";
        this.CanShutdown = true;
    }
}
}
