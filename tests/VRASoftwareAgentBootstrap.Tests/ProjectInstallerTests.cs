/*
 * Checks that the installer's before-install step picks the service account from the install
 * context. A username and password give a User account carrying them; no parameters give
 * LocalSystem with null credentials. A nested subclass exposes the protected OnBeforeInstall so
 * the test can call it directly after setting Context.
 */
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace EvteTo.Darwin.BootstrapWin.Tests
{
public class ProjectInstallerTests
{
    private class TestProjectInstaller : ProjectInstaller
    {
        public void RunOnBeforeInstall()
        {
            OnBeforeInstall(new Hashtable());
        }
    }

    [Theory]
    [InlineData("admin", "secret", ServiceAccount.User)]
    [InlineData(null, null, ServiceAccount.LocalSystem)]
    public void BeforeInstallChoosesTheServiceAccount(string username, string password, ServiceAccount account)
    {
        TestProjectInstaller installer = new TestProjectInstaller();
        installer.Context = new InstallContext();
        if (username != null)
        {
            installer.Context.Parameters["username"] = username;
            installer.Context.Parameters["password"] = password;
        }

        installer.RunOnBeforeInstall();

        // Single fails the test if there is no process installer or more than one.
        ServiceProcessInstaller processInstaller = installer.Installers.OfType<ServiceProcessInstaller>().Single();
        Assert.Equal(account, processInstaller.Account);
        Assert.Equal(username, processInstaller.Username);
        Assert.Equal(password, processInstaller.Password);
    }
}
}
