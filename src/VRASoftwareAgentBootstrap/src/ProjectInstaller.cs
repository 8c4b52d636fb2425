/*
 * Describes the bootstrap service to the install framework: its name, display name, description,
 * automatic start, and the account it runs under. RunInstaller lets the AssemblyInstaller created
 * in Program find this class. The constructor builds the two child installers, and OnBeforeInstall
 * picks the account from the parsed command-line parameters just before installation.
 */
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace EvteTo.Darwin.BootstrapWin
{
[RunInstaller(true)]
public class ProjectInstaller : Installer
{
    public ProjectInstaller()
        : base()
    {
        serviceProcessInstaller = new ServiceProcessInstaller();
        serviceInstaller = new ServiceInstaller();

        serviceInstaller.DisplayName = "EvteTo vRealize Automation Software Service agent bootstrap service";
        // This name must match the ServiceName set in BootstrapWinService and the name that
        // Program starts, stops and checks.
        serviceInstaller.ServiceName = "vRASoftwareAgentBootstrap";
        serviceInstaller.Description = "EvteTo vRealize Automation Software Service agent bootstrap service version 7.6.0.0";
        serviceInstaller.StartType = ServiceStartMode.Automatic;

        this.Installers.Add(serviceInstaller);
        this.Installers.Add(serviceProcessInstaller);
    }

    protected override void OnBeforeInstall(IDictionary state)
    {
        base.OnBeforeInstall(state);

        System.Collections.Specialized.StringDictionary args = this.Context.Parameters;

        // A username parameter selects a user account with the password parameter. Otherwise, as
        // with /localsystem, the service runs as LocalSystem.
        if (args.ContainsKey("username"))
        {
            serviceProcessInstaller.Account = ServiceAccount.User;
            serviceProcessInstaller.Username = args["username"];
            serviceProcessInstaller.Password = args["password"];
            this.Context.LogMessage("Configuring service account as " + serviceProcessInstaller.Username);
        }
        else
        {
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.Context.LogMessage("Configuring service account as LocalSystem");
        }
    }

    private ServiceProcessInstaller serviceProcessInstaller;
    private ServiceInstaller serviceInstaller;

    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if(disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
}
}
